// Stand-in of nopCommerce's Nop.Core.Domain.Stores (stores) for the PayPlug plugin.
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }

    /// <summary>Store URL, e.g. "http://127.0.0.1:5080/".</summary>
    public string Url { get; set; }

    public int DisplayOrder { get; set; }
}
