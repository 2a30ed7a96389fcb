using System;
using System.Threading.Tasks;

namespace PELRELOR.ViewModel.Messaging
{
    /// <summary>
    /// 비동기 응답이 필요한 Request 메시지 인터페이스
    /// </summary>
    /// <typeparam name="TResponse">응답 타입</typeparam>
    public interface IAsyncRequest<TResponse> where TResponse : class, new()
    {
        /// <summary>
        /// TaskCompletionSource 설정 (Messenger 내부용)
        /// </summary>
        void SetTaskCompletionSource(TaskCompletionSource<TResponse> tcs);
        
        /// <summary>
        /// 응답 설정 (리스너가 완료 시 호출)
        /// </summary>
        void SetResponse(TResponse response);
        
        /// <summary>
        /// 에러 설정
        /// </summary>
        void SetError(string errorMessage);
    }
    
    /// <summary>
    /// IAsyncRequest의 기본 구현 (선택적)
    /// </summary>
    /// <typeparam name="TResponse">응답 타입</typeparam>
    public abstract class AsyncRequestBase<TResponse> : IAsyncRequest<TResponse> where TResponse : class, new()
    {
        private TaskCompletionSource<TResponse>? _tcs;

        /// <summary>
        /// Called by SendAsync before sending; SetResponse or SetError called earlier has no
        /// effect.
        /// </summary>
        public void SetTaskCompletionSource(TaskCompletionSource<TResponse> tcs)
        {
            _tcs = tcs;
        }

        public void SetResponse(TResponse response)
        {
            // Try* calls mean only the first reply or error counts; later ones and replies after a
            // timeout are ignored.
            _tcs?.TrySetResult(response);
        }

        public void SetError(string errorMessage)
        {
            // The awaiting caller receives a plain Exception holding this text.
            _tcs?.TrySetException(new Exception(errorMessage));
        }
    }
}
