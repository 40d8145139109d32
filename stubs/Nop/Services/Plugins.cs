// Stand-in of nopCommerce's Nop.Services.Plugins (plugin base, descriptors and the registry of installed plugins) for the PayPlug plugin.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Plugins;

public interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }

    string GetConfigurationPageUrl();

    Task InstallAsync();

    Task UninstallAsync();

    Task UpdateAsync(string currentVersion, string targetVersion);
}

public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;

    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}

/// <summary>Description of a plugin (as in its plugin.json) and its plugin class.</summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Group { get; set; }
    public string Version { get; set; }
    public Type PluginType { get; set; }

    /// <summary>Whether the plugin is installed (the host sets it when it installs or uninstalls the plugin).</summary>
    public bool Installed { get; set; }

    /// <summary>Creates the plugin from <paramref name="serviceProvider"/> (a request scope) and sets its descriptor.</summary>
    public T Instance<T>(IServiceProvider serviceProvider) where T : class, IPlugin
    {
        if (ActivatorUtilities.CreateInstance(serviceProvider, PluginType) is not T plugin)
            return null;
        plugin.PluginDescriptor = this;
        return plugin;
    }
}

/// <summary>The plugins the host has installed (a singleton the host fills).</summary>
public class PluginRegistry
{
    private readonly List<PluginDescriptor> _descriptors = [];

    public void Register(PluginDescriptor descriptor)
    {
        lock (_descriptors)
            _descriptors.Add(descriptor);
    }

    public IList<PluginDescriptor> GetPluginDescriptors()
    {
        lock (_descriptors)
            return _descriptors.ToList();
    }

    public PluginDescriptor GetPluginDescriptorBySystemName(string systemName)
        => GetPluginDescriptors().FirstOrDefault(d => string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
}
