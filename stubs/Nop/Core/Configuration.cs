// Stand-in of nopCommerce's Nop.Core.Configuration for the PayPlug plugin.
namespace Nop.Core.Configuration;

/// <summary>Marks a settings class stored by the setting service.</summary>
public interface ISettings
{
}
