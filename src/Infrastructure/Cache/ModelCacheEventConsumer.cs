using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Infrastructure.Cache;

/// <summary>
/// Represents the plugin's cache keys
/// </summary>
public static class ModelCacheEventConsumer
{
    /// <summary>
    /// Key for the resolved view path of a theme
    /// </summary>
    /// <remarks>
    /// {0} : theme name
    /// {1} : view file
    /// </remarks>
    public static CacheKey THEMES_PATH_CacheKey => new("MelveVo.PayPlugPayment.themes.path.{0}-{1}");
}
