// Stand-in of nopCommerce's Nop.Services.Catalog (products, manufacturers, price formatting) for the PayPlug plugin.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    Task<bool> HasAnyRecurringProductAsync(int[] productIds);

    Task InsertProductAsync(Product product);
}

public class ProductService(Repository<Product> productRepository) : IProductService
{
    public Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);

    public Task<bool> HasAnyRecurringProductAsync(int[] productIds)
        => Task.FromResult(productRepository.Table.Any(p => p.IsRecurring && productIds.Contains(p.Id)));

    public Task InsertProductAsync(Product product) => productRepository.InsertAsync(product);
}

public interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);

    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);

    Task InsertManufacturerAsync(Manufacturer manufacturer);

    Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer);
}

public class ManufacturerService(Repository<Manufacturer> manufacturerRepository, Repository<ProductManufacturer> productManufacturerRepository)
    : IManufacturerService
{
    public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => manufacturerRepository.GetByIdAsync(manufacturerId);

    public Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
    {
        // Hidden manufacturers are filtered out only by Published in this stub, whereas
        // nopCommerce, when showHidden is false, also applies access control and store mapping.
        var published = manufacturerRepository.Table.Where(m => showHidden || m.Published).Select(m => m.Id).ToHashSet();
        return Task.FromResult<IList<ProductManufacturer>>(productManufacturerRepository.Table
            .Where(pm => pm.ProductId == productId && published.Contains(pm.ManufacturerId))
            .OrderBy(pm => pm.DisplayOrder).ToList());
    }

    public Task InsertManufacturerAsync(Manufacturer manufacturer) => manufacturerRepository.InsertAsync(manufacturer);

    public Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer) => productManufacturerRepository.InsertAsync(productManufacturer);
}

public interface IPriceFormatter
{
    /// <summary>Formats an amount of the working currency (no tax suffix: there is no tax here).</summary>
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
}

public class PriceFormatter(IWorkContext workContext) : IPriceFormatter
{
    public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
    {
        var currency = await workContext.GetWorkingCurrencyAsync();
        // This stub never applies the currency's custom formatting, unlike nopCommerce, where
        // custom formatting takes precedence over the display locale.
        if (!showCurrency || currency == null)
            return price.ToString("N2", CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(currency.DisplayLocale))
            return price.ToString("C", new CultureInfo(currency.DisplayLocale));
        return $"{price.ToString("N2", CultureInfo.InvariantCulture)} {currency.CurrencyCode}";
    }
}
