using System.Threading.Tasks;

namespace PELRELOR.ViewModel.Messaging;

/// <summary>
/// A message answered asynchronously through the supplied completion source.
/// </summary>
public interface IAsyncRequest<TResponse>
{
    void SetTaskCompletionSource(TaskCompletionSource<TResponse> tcs);

    void SetResponse(TResponse response);

    void SetError(string errorMessage);
}
