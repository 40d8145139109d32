// Stand-in of nopCommerce's Nop.Core (base entity, exception, helper, work and store contexts) for the PayPlug plugin.
using System.ComponentModel;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Core;

/// <summary>Base class of the stored entities.</summary>
public abstract class BaseEntity
{
    public int Id { get; set; }

    internal BaseEntity Copy() => (BaseEntity)MemberwiseClone();
}

/// <summary>Exception raised by the platform.</summary>
public class NopException : Exception
{
    public NopException() { }

    public NopException(string message) : base(message) { }

    public NopException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Common helpers.</summary>
public static class CommonHelper
{
    private static readonly Regex _emailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    public static bool IsValidEmail(string email)
        => !string.IsNullOrWhiteSpace(email) && _emailRegex.IsMatch(email.Trim());

    /// <summary>Text form of a stored value: simple types through their TypeConverter, string lists comma-separated, others as JSON.</summary>
    internal static string ToText(object value, Type type)
    {
        if (value == null)
            return null;
        if (value is string text)
            return text;
        if (typeof(IEnumerable<string>).IsAssignableFrom(type))
            return string.Join(",", (IEnumerable<string>)value);
        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string)))
            return converter.ConvertToInvariantString(value);
        return JsonConvert.SerializeObject(value);
    }

    /// <summary>Value of a stored text, the reverse of <see cref="ToText"/>.</summary>
    internal static object FromText(string text, Type type)
    {
        if (type == typeof(string))
            return text;
        if (text == null)
            return null;
        if (type.IsAssignableFrom(typeof(List<string>)))
            return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string)))
            return converter.ConvertFromInvariantString(text);
        return JsonConvert.DeserializeObject(text, type);
    }
}

/// <summary>The customer, language and currency of the current request.</summary>
public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();

    Task SetCurrentCustomerAsync(Customer customer = null);

    Task<Language> GetWorkingLanguageAsync();

    Task<Currency> GetWorkingCurrencyAsync();
}

/// <summary>
/// Work context kept in the session: the customer id saved by <see cref="SetCurrentCustomerAsync"/>, else the first
/// registered customer (the one the host seeds), else the first customer; the working language is
/// the first published language; the working currency is the primary store currency.
/// </summary>
public class WorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService, ILanguageService languageService,
    ICurrencyService currencyService, ISettingService settingService, IStoreContext storeContext) : IWorkContext
{
    internal const string CustomerIdSessionKey = "Nop.CurrentCustomerId";

    private Customer _customer;
    private Language _language;

    private ISession Session => httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;

    public async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_customer != null)
            return _customer;

        var session = Session;
        var customerId = session != null ? await session.GetAsync<int>(CustomerIdSessionKey) : 0;
        _customer = customerId > 0 ? await customerService.GetCustomerByIdAsync(customerId) : null;
        _customer ??= await customerService.GetDefaultCustomerAsync();
        return _customer;
    }

    public async Task SetCurrentCustomerAsync(Customer customer = null)
    {
        _customer = customer;
        var session = Session;
        if (session == null)
            return;
        if (customer == null)
            await session.RemoveAsync(CustomerIdSessionKey);
        else
            await session.SetAsync(CustomerIdSessionKey, customer.Id);
    }

    public async Task<Language> GetWorkingLanguageAsync()
    {
        if (_language != null)
            return _language;

        _language = (await languageService.GetAllLanguagesAsync()).FirstOrDefault();
        return _language;
    }

    public async Task<Currency> GetWorkingCurrencyAsync()
    {
        var store = await storeContext.GetCurrentStoreAsync();
        var currencySettings = await settingService.LoadSettingAsync<CurrencySettings>(store?.Id ?? 0);
        return await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId)
            ?? (await currencyService.GetAllCurrenciesAsync()).FirstOrDefault();
    }
}

/// <summary>The store of the current request and the store chosen for admin configuration.</summary>
public interface IStoreContext
{
    Store GetCurrentStore();

    Task<Store> GetCurrentStoreAsync();

    Task<int> GetActiveStoreScopeConfigurationAsync();

    Task SetActiveStoreScopeConfigurationAsync(int storeId);
}

/// <summary>Store context: the current store is the first store; the admin store scope is kept in the session (0 = all stores).</summary>
public class StoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService) : IStoreContext
{
    internal const string StoreScopeSessionKey = "Nop.AdminStoreScope";

    private ISession Session => httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;

    public Store GetCurrentStore() => GetCurrentStoreAsync().GetAwaiter().GetResult();

    public async Task<Store> GetCurrentStoreAsync() => (await storeService.GetAllStoresAsync()).FirstOrDefault();

    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var session = Session;
        var storeId = session != null ? await session.GetAsync<int>(StoreScopeSessionKey) : 0;
        return storeId > 0 && await storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
    }

    public async Task SetActiveStoreScopeConfigurationAsync(int storeId)
    {
        var session = Session;
        if (session != null)
            await session.SetAsync(StoreScopeSessionKey, storeId);
    }
}
