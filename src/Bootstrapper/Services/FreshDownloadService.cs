using System.Net.Http.Headers;
using Bootstrapper.Models;

namespace Bootstrapper.Services;

/// <summary>
/// Asks the download server for its newest copy of a file: every request goes past each cache on the way
/// (no-cache), so that no proxy or CDN hands back an older package.
/// </summary>
public class FreshDownloadService(IHttpClientFactory httpClientFactory) : IFreshDownloadService
{
    public async Task<DownloadCopy> FindNewestCopyAsync(string url, CancellationToken cancellationToken)
    {
        // HEAD, so only headers come back. Url records the request's final URI, which differs from
        // the url given after a redirect.
        using var response = await SendAsync(HttpMethod.Head, url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        return new DownloadCopy(
            response.RequestMessage!.RequestUri!.ToString(),
            response.Content.Headers.ContentLength,
            response.Content.Headers.LastModified);
    }

    public Task<HttpResponseMessage> GetNewestCopyAsync(string url, HttpCompletionOption completionOption, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, url, completionOption, cancellationToken);

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpCompletionOption completionOption, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));

        var response = await httpClientFactory.CreateClient().SendAsync(request, completionOption, cancellationToken);
        if (response.IsSuccessStatusCode) return response;

        // The caller never receives a failing response, so it is disposed here. StatusCode and
        // ReasonPhrase can still be read for the message.
        response.Dispose();
        throw new HttpRequestException($"El servidor respondió {(int)response.StatusCode} ({response.ReasonPhrase}) para {url}.", null, response.StatusCode);
    }
}
