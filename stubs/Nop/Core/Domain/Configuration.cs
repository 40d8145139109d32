// Stand-in of nopCommerce's Nop.Core.Domain.Configuration (stored setting) for the PayPlug plugin.
namespace Nop.Core.Domain.Configuration;

/// <summary>A setting value by lower-case name ("typename.propertyname") and store (0 = all stores).</summary>
public class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
