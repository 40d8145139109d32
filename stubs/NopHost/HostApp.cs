// Stand-in of the nopCommerce host program (Nop.Web startup): registers the stand-in services and the plugin as
// nopCommerce does, maps the routes, seeds a store and installs the plugin.
using System.Reflection;
using MelveVo.Plugin.Payments.PayPlugPayment;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

namespace NopHost;

public static class HostApp
{
    /// <summary>Builds the host (not started) listening on <paramref name="url"/>; content root = the output folder unless given.</summary>
    public static WebApplication Create(string url, string contentRoot = null)
    {
        contentRoot ??= AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = contentRoot,
            ApplicationName = typeof(HostApp).Assembly.GetName().Name
        });
        builder.WebHost.UseUrls(url);

        // Startups, event consumers, settings and route providers are looked up only among the
        // plugin assembly's types, while nopCommerce finds them in every loaded assembly, its own
        // included, through its type finder.
        var pluginAssembly = typeof(PayPlugPaymentProcessor).Assembly;
        var pluginTypes = pluginAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
        var services = builder.Services;

        services.AddNopStandIns(contentRoot);
        services.AddDistributedMemoryCache();
        services.AddSession(options => options.Cookie.Name = ".Nop.Session");
        services.AddHttpContextAccessor();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);
        services.AddControllersWithViews().AddApplicationPart(pluginAssembly).AddRazorRuntimeCompilation();

        var startups = pluginTypes.Where(typeof(INopStartup).IsAssignableFrom)
            .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(services, builder.Configuration);

        foreach (var type in pluginTypes)
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);

        foreach (var type in pluginTypes.Where(typeof(ISettings).IsAssignableFrom))
            services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>()
                .LoadSetting(type, provider.GetRequiredService<IStoreContext>().GetCurrentStore()?.Id ?? 0));

        var app = builder.Build();

        // The descriptor is read from the plugin's plugin.json and given its plugin type by hand,
        // whereas nopCommerce's plugin loader finds the plugin folders, their descriptors and
        // assemblies by itself at startup.
        var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(
            File.ReadAllText(Path.Combine(contentRoot, "Plugins", "Payments.PayPlugPayment", "plugin.json")));
        descriptor.PluginType = typeof(PayPlugPaymentProcessor);
        app.Services.GetRequiredService<PluginRegistry>().Register(descriptor);

        using (var scope = app.Services.CreateScope())
        {
            EngineContext.Current.ServiceProvider = scope.ServiceProvider;
            SeedAsync(scope.ServiceProvider, url, descriptor).GetAwaiter().GetResult();
        }
        EngineContext.Current.ServiceProvider = app.Services;

        app.UseSession();
        foreach (var startup in startups)
            startup.Configure(app);

        foreach (var routeProvider in pluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom)
                     .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("HomePage", "", new { controller = "Home", action = "Index" });
        app.MapControllerRoute("Checkout", "checkout", new { controller = "Checkout", action = "Index" });
        app.MapControllerRoute("CheckoutPaymentInfo", "checkout/paymentinfo", new { controller = "Checkout", action = "PaymentInfo" });
        app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId}", new { controller = "Checkout", action = "Completed" });
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        return app;
    }

    /// <summary>Seeds one store, its currencies, language, countries, a customer with a cart and three products, then installs the plugin.</summary>
    private static async Task SeedAsync(IServiceProvider services, string url, PluginDescriptor descriptor)
    {
        // The store, currencies, language, countries, customer, cart and products are inserted on
        // every start, whereas nopCommerce writes its sample data once, through its installation
        // service.
        await services.GetRequiredService<IStoreService>().InsertStoreAsync(new Store { Name = "Stand-in store", Url = url.TrimEnd('/') + "/" });

        var currencyService = services.GetRequiredService<ICurrencyService>();
        var eur = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1 };
        await currencyService.InsertCurrencyAsync(eur);
        await currencyService.InsertCurrencyAsync(new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1.1m, DisplayOrder = 1 });
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = eur.Id });

        await services.GetRequiredService<ILanguageService>().InsertLanguageAsync(
            new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en" });

        var countryService = services.GetRequiredService<ICountryService>();
        var france = new Country { Name = "France", TwoLetterIsoCode = "FR" };
        await countryService.InsertCountryAsync(france);
        await countryService.InsertCountryAsync(new Country { Name = "Italy", TwoLetterIsoCode = "IT" });

        var customerService = services.GetRequiredService<ICustomerService>();
        var customer = new Customer { Email = "jeanne.martin@example.com" };
        await customerService.InsertCustomerAsync(customer);
        await customerService.AddCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);
        var address = new Address
        {
            FirstName = "Jeanne", LastName = "Martin", Email = customer.Email, Address1 = "12 rue de la Paix", City = "Paris",
            ZipPostalCode = "75002", CountryId = france.Id, PhoneNumber = "06 12 34 56 78"
        };
        await services.GetRequiredService<IAddressService>().InsertAddressAsync(address);
        customer.BillingAddressId = customer.ShippingAddressId = address.Id;
        await customerService.UpdateCustomerAsync(customer);

        var productService = services.GetRequiredService<IProductService>();
        var manufacturerService = services.GetRequiredService<IManufacturerService>();
        var shippable = new Product { Name = "Espresso cup set", Sku = "CUP-SET", Price = 25.00m };
        await productService.InsertProductAsync(shippable);
        var manufacturer = new Manufacturer { Name = "Stand-in Ceramics" };
        await manufacturerService.InsertManufacturerAsync(manufacturer);
        await manufacturerService.InsertProductManufacturerAsync(new ProductManufacturer { ProductId = shippable.Id, ManufacturerId = manufacturer.Id });
        await productService.InsertProductAsync(new Product { Name = "Coffee subscription", Sku = "COFFEE-SUB", Price = 15.00m, IsRecurring = true });
        await productService.InsertProductAsync(new Product { Name = "Brewing guide (PDF)", Sku = "GUIDE-PDF", Price = 9.90m, IsDownload = true, IsShipEnabled = false });

        var store = await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync();
        await services.GetRequiredService<IShoppingCartService>().AddToCartAsync(customer, shippable, ShoppingCartType.ShoppingCart, store.Id, 2);

        // The plugin is installed at once and marked installed only in memory, where nopCommerce
        // records a plugin to install in its plugins list and completes the install on the next
        // restart.
        var plugin = await services.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(descriptor.SystemName);
        await plugin.InstallAsync();
        descriptor.Installed = true;
    }
}
