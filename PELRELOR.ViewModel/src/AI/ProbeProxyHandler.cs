/*
 * Redirects requests aimed at the Anthropic or OpenAI base addresses to proxy paths on the
 * configured server and replaces provider key authentication with a bearer token.
 */
using Lantevel.Http;

namespace PELRELOR.ViewModel.AI;

internal sealed class ProbeProxyHandler : DelegatingHandler
  {
  private readonly Uri server;
  private readonly ITokenService tokens;
  private const string Anthropic = "https://api.anthropic.com/";
  private const string OpenAI = "https://api.openai.com/";

  public ProbeProxyHandler(Uri server, ITokenService tokens)
    {
    this.server = server;
    this.tokens = tokens;
    }

  protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
    string url = request.RequestUri?.AbsoluteUri ?? string.Empty;
    request.RequestUri = url.StartsWith(Anthropic, StringComparison.Ordinal)
      ? new Uri(server, "PELRELOR/ai/proxy/anthropic/" + url[Anthropic.Length..])
      : url.StartsWith(OpenAI, StringComparison.Ordinal)
      ? new Uri(server, "PELRELOR/ai/proxy/openai/" + url[OpenAI.Length..])
      : throw new InvalidOperationException("Probe Copilot calls AI providers only through the Lantevel server.");
    // The x-api-key header is removed so that only the bearer token reaches the proxy.
    request.Headers.Remove("x-api-key");
    // A token is fetched for every request.
    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await tokens.GetAccessTokenAsync().ConfigureAwait(false));
    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
  }
