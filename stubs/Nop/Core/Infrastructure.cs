// Stand-in of nopCommerce's Nop.Core.Infrastructure (engine context, startup interface, file provider) for the PayPlug plugin.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Access to the engine resolving services.</summary>
public static class EngineContext
{
    public static NopEngine Current { get; } = new();
}

/// <summary>Resolves services from the current request's scope, else from the provider the host sets.</summary>
public class NopEngine
{
    /// <summary>Set by the host: the application's services (or a scope's services while seeding outside a request).</summary>
    public IServiceProvider ServiceProvider { get; set; }

    private IServiceProvider GetProvider()
    {
        if (ServiceProvider == null)
            throw new NopException("EngineContext.Current.ServiceProvider is not set.");
        return ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider;
    }

    public T Resolve<T>() where T : class => GetProvider().GetRequiredService<T>();
}

/// <summary>Configures services and middleware of a plugin at startup.</summary>
public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}

/// <summary>File access relative to the host's content root.</summary>
public interface INopFileProvider
{
    string MapPath(string path);

    string Combine(params string[] paths);

    bool FileExists(string filePath);

    void CreateDirectory(string path);

    void DeleteFile(string filePath);

    Task<byte[]> ReadAllBytesAsync(string filePath);
}

/// <summary>File provider over the content root the host gives.</summary>
public class NopFileProvider(string rootPath) : INopFileProvider
{
    public string Root { get; } = rootPath;

    /// <summary>Maps "~/x", "/x" and "x" to a path under the content root.</summary>
    public string MapPath(string path)
    {
        path = (path ?? string.Empty).Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(Root, path);
    }

    public string Combine(params string[] paths) => Path.Combine(paths);

    public bool FileExists(string filePath) => File.Exists(filePath);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void DeleteFile(string filePath)
    {
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    public async Task<byte[]> ReadAllBytesAsync(string filePath)
        => File.Exists(filePath) ? await File.ReadAllBytesAsync(filePath) : [];
}
