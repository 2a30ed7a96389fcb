using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

namespace PELRELOR.ViewModel.Messaging
{
    /// <summary>
    /// IMessenger 확장 메서드
    /// </summary>
    public static class MessengerExtensions
    {
        /// <summary>
        /// 메시지를 보내고 응답을 await
        /// </summary>
        /// <typeparam name="TResponse">응답 타입</typeparam>
        /// <param name="messenger">Messenger 인스턴스</param>
        /// <param name="request">Request 객체</param>
        /// <param name="timeoutMs">타임아웃 (기본 5초)</param>
        /// <returns>응답 객체</returns>
        /// <exception cref="OperationCanceledException">타임아웃 발생</exception>
        public static async Task<TResponse> SendAsync<TRequest, TResponse>(
            this IMessenger messenger,
            TRequest request,
            int timeoutMs = 5000)
            where TRequest : class, IAsyncRequest<TResponse>
            where TResponse : class, new()
        {
            // Continuations run asynchronously, so a receiver calling SetResponse does not run the
            // awaiting code on its own stack.
            var tcs = new TaskCompletionSource<TResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The source is attached before Send so a receiver that replies at once still
            // completes it.
            request.SetTaskCompletionSource(tcs);
            
            // 타임아웃 설정
            using var cts = new CancellationTokenSource(timeoutMs);
            // On timeout the task is cancelled and awaiting it throws; a later reply is ignored by
            // TrySetResult.
            using var registration = cts.Token.Register(() => tcs.TrySetCanceled(cts.Token));
            
            // 메시지 전송
            messenger.Send(request);
            
            // 응답 대기
            return await tcs.Task.ConfigureAwait(false);
        }
    }
}
