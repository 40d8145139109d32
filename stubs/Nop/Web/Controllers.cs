// Stand-in of nopCommerce's MVC controller bases (Nop.Web.Framework.Controllers, Nop.Web.Areas.Admin.Controllers) for the PayPlug plugin.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Services.Localization;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>Adds one locale per language (LanguageId set) and lets <paramref name="configure"/> fill it.</summary>
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService, IList<TLocalizedModelLocal> locales,
            Func<TLocalizedModelLocal, int, Task> configure) where TLocalizedModelLocal : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, language.Id);
                locales.Add(locale);
            }
        }

        /// <summary>JSON <c>{ error = message }</c>.</summary>
        protected JsonResult ErrorJson(string error) => Json(new { error });
    }

    public abstract class BasePaymentController : BaseController
    {
    }

    /// <summary>Selects the action only for a POSTed form holding one of the named keys (e.g. the name of the submit button).</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}
