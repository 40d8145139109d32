// Stand-in of nopCommerce's web helper (Nop.Services.Helpers, as the plugin names it) for the PayPlug plugin.
using Microsoft.AspNetCore.Http;
using Nop.Core;

namespace Nop.Services.Helpers;

public interface IWebHelper
{
    /// <summary>The store URL, ending with "/".</summary>
    string GetStoreLocation(bool? useSsl = null);

    /// <summary>"http" or "https".</summary>
    string GetCurrentRequestProtocol();

    string GetCurrentIpAddress();
}

/// <summary>Web helper from the current request; outside a request, from the current store's URL.</summary>
public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
{
    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = httpContextAccessor.HttpContext?.Request;
        if (request != null)
            return $"{(useSsl is true ? "https" : request.Scheme)}://{request.Host}/";

        var url = storeContext.GetCurrentStore()?.Url ?? string.Empty;
        return url.EndsWith('/') ? url : url + "/";
    }

    public string GetCurrentRequestProtocol() => httpContextAccessor.HttpContext?.Request.IsHttps == true ? "https" : "http";

    public string GetCurrentIpAddress() => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
}
