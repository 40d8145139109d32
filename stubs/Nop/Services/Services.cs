// Stand-in of nopCommerce's Nop.Services extension methods (enum select lists) for the PayPlug plugin.
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Nop.Services;

public static class EnumExtensions
{
    /// <summary>A select list of the enum's values (value = number, text = name), the current one selected.</summary>
    public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
    {
        var items = Enum.GetValues<TEnum>().Select(e => new { Id = Convert.ToInt32(e), Name = e.ToString() });
        return Task.FromResult(new SelectList(items, "Id", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null));
    }
}
