// Stand-in of nopCommerce's MVC helpers (view component base, models, display names, permission filter, widget zones,
// admin system warnings) for the PayPlug plugin.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync(string viewName) => Task.FromResult<IViewComponentResult>(View(viewName));

        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
            => Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    /// <summary>A model with one locale per language.</summary>
    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resources (the key itself when no engine is set).</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName
            => EngineContext.Current.ServiceProvider == null
                ? ResourceKey
                : EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Names the permission an admin action needs; the host has one administrator, so nothing is checked.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute(string permissionSystemName) : Attribute
    {
        public string PermissionSystemName { get; } = permissionSystemName;
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin system warnings are prepared, so consumers can add theirs.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
