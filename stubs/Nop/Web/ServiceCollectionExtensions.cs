// Stand-in of nopCommerce's service registration (Nop.Web.Framework.Infrastructure.Extensions): registers the stand-in services for the PayPlug plugin's host.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the stand-in platform: in-memory tables, caches, log, file provider (over <paramref name="contentRootPath"/>)
    /// and plugin registry as singletons; the services, contexts and platform settings (loaded for the current store) as scoped;
    /// the HTTP context accessor; and a middleware that sets <see cref="EngineContext"/> when not set and moves a language code
    /// that starts the path ("/en/...") into the path base.
    /// </summary>
    public static IServiceCollection AddNopStandIns(this IServiceCollection services, string contentRootPath)
    {
        services.AddHttpContextAccessor();
        services.AddRouting();

        services.AddSingleton(typeof(Repository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRootPath));
        services.AddSingleton<ILogger, DefaultLogger>();
        services.AddSingleton<PluginRegistry>();

        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IThemeContext, ThemeContext>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IManufacturerService, ManufacturerService>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();

        services.AddNopSettings<PaymentSettings>();
        services.AddNopSettings<WidgetSettings>();
        services.AddNopSettings<CurrencySettings>();
        services.AddNopSettings<OrderSettings>();

        services.AddTransient<IStartupFilter, NopStartupFilter>();
        return services;
    }

    /// <summary>Registers a settings class as scoped, loaded for the current store.</summary>
    public static IServiceCollection AddNopSettings<TSettings>(this IServiceCollection services) where TSettings : class, ISettings, new()
        => services.AddScoped(provider => provider.GetRequiredService<ISettingService>()
            .LoadSetting<TSettings>(provider.GetRequiredService<IStoreContext>().GetCurrentStore()?.Id ?? 0));

    private class NopStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            EngineContext.Current.ServiceProvider ??= app.ApplicationServices;
            var languages = app.ApplicationServices.GetRequiredService<Repository<Language>>();
            app.Use(async (context, nextMiddleware) =>
            {
                // With SEO-friendly language URLs on, nopCommerce carries the language as a route
                // parameter. Here, instead, a leading two-letter segment naming a known language
                // is moved into PathBase. For example, "/en/Plugins/X" gives PathBase "/en" and
                // Path "/Plugins/X". The paths "/en" and "/en/", and any path whose first segment
                // is not a known code, pass through unchanged.
                var code = context.Request.Path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (code?.Length == 2 && languages.Table.Any(l => string.Equals(l.UniqueSeoCode, code, StringComparison.OrdinalIgnoreCase))
                    && context.Request.Path.StartsWithSegments("/" + code, out var remaining) && remaining.HasValue && remaining != "/")
                {
                    context.Request.PathBase = context.Request.PathBase.Add("/" + code);
                    context.Request.Path = remaining;
                }
                await nextMiddleware();
            });
            next(app);
        };
    }
}
