/*
 * Builds streaming chat conversations for a model name, with all HTTP traffic routed through
 * ProbeProxyHandler. Create picks the Anthropic service for names starting with "claude-" and the
 * OpenAI service otherwise. It then either copies state from a previous conversation made by this
 * factory or registers the toolkit functions fresh. Each returned Conversation owns its HttpClient
 * and disposes it. StreamAsync sends one user message and turns the streamed chunks into text,
 * function-call, function-result and error parts.
 */
using System.Runtime.ExceptionServices;
using System.Net.Http.Headers;

using PELRELOR.ViewModel.Toolkit;

using Lantevel.AI.Extensions;
using Lantevel.AI.Models;
using Lantevel.AI.Models.Functions;
using Lantevel.AI.Models.Messages;
using Lantevel.AI.Models.Streaming;
using Lantevel.AI.Services.Anthropic;
using Lantevel.AI.Services.Base;
using Lantevel.AI.Services.OpenAI;
using Lantevel.Client;
using Lantevel.Http;

using PELRELOR.ViewModel.Properties;
namespace PELRELOR.ViewModel.AI;

public sealed class ProbeConversationFactory : IProbeConversationFactory
  {
  private readonly ToolKitPowerShell toolkit;
  private readonly AppData appData;
  private readonly ITokenService tokens;

  public ProbeConversationFactory(ToolKitPowerShell toolkit, AppData appData, ITokenService tokens)
    {
    this.toolkit = toolkit;
    this.appData = appData;
    this.tokens = tokens;
    }

  public IProbeConversation Create(string model, IProbeConversation? previous)
    {
    // Validation runs before the HttpClient exists, so a bad name leaves nothing to dispose.
    ArgumentException.ThrowIfNullOrWhiteSpace(model);

    // The proxy handler rewrites and authenticates each request, then passes it to the inner
    // HttpClientHandler to send.
    HttpClient client = new(new ProbeProxyHandler(new Uri(appData.BaseUrl), tokens)
      {
      InnerHandler = new HttpClientHandler()
      });
    try
      {
      AIService service = model.StartsWith("claude-", StringComparison.Ordinal)
        ? new AnthropicService(string.Empty, model, client)
        : new OpenAIService(string.Empty, model, client);
      // The token limit is read here and written back after either branch, so CopyFrom or
      // WithFunctions cannot change it.
      uint maxTokens = service.MaxTokens;

      // A null previous, or one not made by this factory, falls to the else branch and registers
      // the toolkit.
      if (previous is Conversation prior)
        {
        // Reuse the state of the previous conversation instead of registering the toolkit again.
        service.CopyFrom(prior.Service);
        }
      else
        service.WithFunctions(toolkit);
      service.MaxTokens = maxTokens;
      // The model switch runs after the copy, so the requested model is what remains set.
      service.SwitchModel(model);
      // Bound the function-calling loop so that repeated tool rounds cannot cycle without end.
      service.DefaultPolicy = new FunctionCallingPolicy
        {
        MaxRounds = 10,
        TimeoutSeconds = 120,
        EnableLogging = true
        };
      return new Conversation(service, client);
      }
    catch
      {
      // The client is disposed here only on failure; on success the Conversation takes ownership
      // of it.
      client.Dispose();
      throw;
      }
    }

  private sealed class Conversation : IProbeConversation, IDisposable
    {
    private readonly HttpClient client;

    public Conversation(AIService service, HttpClient client)
      {
      this.client = client;
      Service = service;
      }

    public AIService Service { get; }

    /// <summary>
    /// Returns an empty array when there is no active chat or it has no messages; Role is the enum
    /// value's name as text.
    /// </summary>
    public IReadOnlyList<PELRELOR.Contracts.Services.AIMessageDto> SnapshotMessages() =>
      Service.ActivateChat?.Messages?.Select(message => new PELRELOR.Contracts.Services.AIMessageDto
        {
        Role = message.Role.ToString(),
        Content = message.Content
        }).ToArray() ?? Array.Empty<PELRELOR.Contracts.Services.AIMessageDto>();

    public async IAsyncEnumerable<ProbeStreamPart> StreamAsync(string input, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
      {
      Lantevel.AI.Models.Messages.Message message = new(ActorRole.User, input);
      await foreach (StreamingContent chunk in Service.StreamAsync(message, StreamOptions.WithFunctions, cancellationToken: cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
        {
        switch (chunk.Type)
          {
        // Text chunks with null content are skipped, as are chunk types not listed here.
        case StreamingContentType.Text when chunk.Content is not null:
          yield return new ProbeStreamPart(ProbeStreamKind.Text, chunk.Content);
          break;
        case StreamingContentType.FunctionCall:
          // Function call and result parts carry no text and only mark that a tool round took
          // place.
          yield return new ProbeStreamPart(ProbeStreamKind.FunctionCall, string.Empty);
          break;
        case StreamingContentType.FunctionResult:
          yield return new ProbeStreamPart(ProbeStreamKind.FunctionResult, string.Empty);
          break;
        case StreamingContentType.Error:
          // The error text is the chunk content if it is not blank, otherwise the metadata "error"
          // entry, otherwise Resource.UnknownError.
          string failure = string.IsNullOrWhiteSpace(chunk.Content)
            ? chunk.Metadata?.TryGetValue("error", out object? error) == true ? error?.ToString() ?? Resource.UnknownError : Resource.UnknownError
            : chunk.Content;
          yield return new ProbeStreamPart(ProbeStreamKind.Error, failure);
          break;
          }
        }
      }

    /// <summary>
    /// Only the client is disposed; the service is left as it is.
    /// </summary>
    public void Dispose() => client.Dispose();
    }
}
