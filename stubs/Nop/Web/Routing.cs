// Stand-in of nopCommerce's routing (Nop.Web.Framework.Mvc.Routing: route providers and the URL helper) for the PayPlug plugin.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Services.Helpers;

namespace Nop.Web.Framework.Mvc.Routing;

public interface IRouteProvider
{
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

    int Priority { get; }
}

public abstract class BaseRouteProvider
{
    /// <summary>
    /// The language part of route patterns: empty, so "/Plugins/..." routes; a language code before the path ("/en/Plugins/...")
    /// is moved out of the path by the stand-in's middleware (see AddNopStandIns), so it routes too.
    /// </summary>
    protected string GetLanguageRoutePattern() => string.Empty;
}

public interface INopUrlHelper
{
    /// <summary>URL of the named route; absolute when <paramref name="protocol"/> is given.</summary>
    string RouteUrl(string routeName, object routeValues = null, string protocol = null, string host = null, string fragment = null);
}

public class NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator, IWebHelper webHelper) : INopUrlHelper
{
    public string RouteUrl(string routeName, object routeValues = null, string protocol = null, string host = null, string fragment = null)
    {
        var fragmentString = string.IsNullOrEmpty(fragment) ? default : new FragmentString("#" + fragment);
        var httpContext = httpContextAccessor.HttpContext;
        if (httpContext != null)
            return protocol == null
                ? linkGenerator.GetPathByRouteValues(httpContext, routeName, routeValues, fragment: fragmentString)
                : linkGenerator.GetUriByRouteValues(httpContext, routeName, routeValues, protocol,
                    host == null ? httpContext.Request.Host : new HostString(host), fragment: fragmentString);

        var path = linkGenerator.GetPathByRouteValues(routeName, routeValues, fragment: fragmentString);
        return protocol == null || path == null ? path : webHelper.GetStoreLocation().TrimEnd('/') + path;
    }
}
