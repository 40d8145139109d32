// Stand-in of nopCommerce's Nop.Services.Directory (countries, states, currencies and conversion) for the PayPlug plugin.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

/// <summary>
/// Countries, states and currencies are thin pass-throughs to one in-memory Repository table each,
/// and currency conversion just multiplies or divides by the rate.
/// </summary>
public interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);

    Task InsertCountryAsync(Country country);
}

public class CountryService(Repository<Country> countryRepository) : ICountryService
{
    public Task<Country> GetCountryByIdAsync(int countryId) => countryRepository.GetByIdAsync(countryId);

    public Task InsertCountryAsync(Country country) => countryRepository.InsertAsync(country);
}

public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
}

public class StateProvinceService(Repository<StateProvince> stateProvinceRepository) : IStateProvinceService
{
    public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => stateProvinceRepository.GetByIdAsync(stateProvinceId);
}

/// <summary>Currencies; the primary store currency has rate 1 and each currency's rate converts from it.</summary>
public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false);

    Task InsertCurrencyAsync(Currency currency);

    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);

    Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency);
}

public class CurrencyService(Repository<Currency> currencyRepository) : ICurrencyService
{
    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencyRepository.GetByIdAsync(currencyId);

    public Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        => Task.FromResult(currencyRepository.Table.FirstOrDefault(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)));

    public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false)
        => Task.FromResult<IList<Currency>>(currencyRepository.Table.Where(c => showHidden || c.Published)
            .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToList());

    public Task InsertCurrencyAsync(Currency currency) => currencyRepository.InsertAsync(currency);

    public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        => Task.FromResult(amount * targetCurrency.Rate);

    /// <summary>
    /// A zero rate gives the amount back unchanged here, whereas nopCommerce throws a NopException
    /// for a currency with no exchange rate.
    /// </summary>
    public Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency)
        => Task.FromResult(sourceCurrency.Rate == 0 ? amount : amount / sourceCurrency.Rate);
}
