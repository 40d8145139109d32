/*
 * Turns a view name into a path by adding ".cshtml" when missing, then checking the working theme,
 * the DefaultClean theme, a theme-named folder under PluginLog.Folder and, last, that folder's
 * Views. The chosen path is cached per theme name and file, so the file checks run only when the
 * cache misses.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPlugPayment.Infrastructure.Cache;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Helpers;

/// <summary>
/// Resolves view paths for the current theme
/// </summary>
public class ResolveViewPathHelper
{
    /// <summary>
    /// resolve view path
    /// </summary>
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The check ignores case, so "Info.CSHTML" stays as it is while "Info" becomes
        // "Info.cshtml"; a null name throws here.
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }

        return await GetThemesPathAsync(viewname);
    }

    /// <summary>
    /// Get path to theme
    /// </summary>
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var themeContext = EngineContext.Current.Resolve<IThemeContext>();
        var currentThemeName = await themeContext.GetWorkingThemeNameAsync();

        var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        // The key includes the theme name, so a theme switch gets its own cache entry instead of
        // reusing another theme's path.
        var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(
            ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        return await staticCacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();

            var fileName = $"Themes/{currentThemeName}/Views/{file}";
            if (!fileProvider.FileExists(fileProvider.MapPath(fileName)))
            {
                fileName = $"Themes/DefaultClean/Views/{file}";
                if (!fileProvider.FileExists(fileProvider.MapPath(fileName)))
                {
                    fileName = PluginLog.Folder + $"Views/{currentThemeName}/{file}";
                    // When this also misses, the plugin's Views path is returned without checking
                    // that the file exists.
                    if (!fileProvider.FileExists(fileProvider.MapPath(fileName)))
                        fileName = PluginLog.Folder + $"Views/{file}";
                }
            }

            return fileName;
        });
    }
}
