using System.Net;

namespace PayPlugPayment.Tests.Support;

/// <summary>
/// A cookie-keeping HTTP client that follows redirects itself, across the host and the PayPlug stand-in.
/// </summary>
public sealed class Browser : IDisposable
{
    private readonly HttpClient _client;

    public Browser()
    {
        _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri(StoreFixture.HostUrl)
        };
    }

    /// <summary>The last URL reached by a followed request.</summary>
    public Uri LastUrl { get; private set; }

    public Task<HttpResponseMessage> GetAsync(string url) => _client.GetAsync(url);

    public Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] form) =>
        _client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))));

    /// <summary>Follows the redirects of <paramref name="response"/> and returns the final page's body.</summary>
    public async Task<string> FollowAsync(HttpResponseMessage response)
    {
        LastUrl = response.RequestMessage?.RequestUri;
        while (response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.MovedPermanently)
        {
            var location = response.Headers.Location!;
            LastUrl = location.IsAbsoluteUri ? location : new Uri(LastUrl ?? _client.BaseAddress!, location);
            response = await _client.GetAsync(LastUrl);
        }

        return await response.Content.ReadAsStringAsync();
    }

    public async Task<string> GetPageAsync(string url) => await FollowAsync(await GetAsync(url));

    public async Task<string> PostPageAsync(string url, params (string Name, string Value)[] form) => await FollowAsync(await PostAsync(url, form));

    public void Dispose() => _client.Dispose();
}
