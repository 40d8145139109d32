using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Infrastructure;

/// <summary>
/// Represents the object that configures the plugin's services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure the plugin's services
    /// </summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IPayPlugApiClient, PayPlugApiClient>();
        services.AddScoped<IPayPlugPaymentManager, PayPlugPaymentManager>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();

        //views named without path (view components) are found in the plugin's folder
        services.Configure<RazorViewEngineOptions>(options =>
            options.ViewLocationFormats.Add(PluginLog.Folder + "Views/Shared/{0}.cshtml"));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
