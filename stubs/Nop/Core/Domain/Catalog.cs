// Stand-in of nopCommerce's Nop.Core.Domain.Catalog (products, manufacturers) for the PayPlug plugin.
namespace Nop.Core.Domain.Catalog;

/// <summary>
/// Manufacturer.Published defaults to true here too, unlike nopCommerce, where it starts false.
/// </summary>
public class Product : BaseEntity
{
    public string Name { get; set; }
    public string Sku { get; set; }
    public decimal Price { get; set; }
    /// <summary>
    /// Starts as true in this stub; nopCommerce's Product leaves it false until set.
    /// </summary>
    public bool IsShipEnabled { get; set; } = true;
    public bool IsRecurring { get; set; }
    public bool IsDownload { get; set; }
}

public class Manufacturer : BaseEntity
{
    public string Name { get; set; }
    public bool Published { get; set; } = true;
}

public class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }
    public int ManufacturerId { get; set; }
    public int DisplayOrder { get; set; }
}
