// Stand-in of nopCommerce's Nop.Services.Tax (product prices, without any tax) for the PayPlug plugin.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Tax;

public interface ITaxService
{
    /// <summary>The price with or without tax and the tax rate; there is no tax here, so the price itself and rate 0.</summary>
    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
}

public class TaxService : ITaxService
{
    public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
        => Task.FromResult((price, 0m));
}
