// Stand-in of nopCommerce's Nop.Services.Themes (working theme) for the PayPlug plugin.
namespace Nop.Services.Themes;

public interface IThemeContext
{
    Task<string> GetWorkingThemeNameAsync();
}

/// <summary>The host has one theme.</summary>
public class ThemeContext : IThemeContext
{
    public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
}
