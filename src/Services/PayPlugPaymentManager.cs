/*
 * Translates store data into what the PayPlug API needs and back. Per-store plugin settings decide
 * the API key, the sandbox flag and which payment methods are offered. Amounts move between the
 * primary store currency and euro cents: the primary currency is used as is when it is already
 * euro, then the order's own rate when the customer paid in euro, and otherwise the store's euro
 * currency record. Each customer's saved card is stored as a JSON generic attribute, keyed per
 * store and per mode. A cent total is spread over cart lines, with one adjustment line for the
 * gap. Most members that take settings fall back to the injected instance when given null.
 */
using System.Collections.Concurrent;
using System.Globalization;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// High-level orchestration over <see cref="IPayPlugApiClient"/>: address/cart
/// shapers, EUR-cents conversion, saved-card management.
/// </summary>
public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    #region Fields

    private readonly IPayPlugApiClient _apiClient;
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IProductService _productService;
    private readonly IManufacturerService _manufacturerService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ITaxService _taxService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly PayPlugPaymentSettings _payPlugPaymentSettings;
    /// <summary>
    /// Copied once in the constructor, so later changes to the settings object do not turn debug
    /// logging on or off for this instance.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public PayPlugPaymentManager(
        IPayPlugApiClient apiClient,
        IAddressService addressService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IProductService productService,
        IManufacturerService manufacturerService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ITaxService taxService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IOrderProcessingService orderProcessingService,
        IStaticCacheManager staticCacheManager,
        IWorkContext workContext,
        IStoreContext storeContext,
        IStoreService storeService,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        PayPlugPaymentSettings payPlugPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _addressService = addressService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _productService = productService;
        _manufacturerService = manufacturerService;
        _orderService = orderService;
        _currencyService = currencyService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _taxService = taxService;
        _settingService = settingService;
        _localizationService = localizationService;
        _languageService = languageService;
        _orderProcessingService = orderProcessingService;
        _staticCacheManager = staticCacheManager;
        _workContext = workContext;
        _storeContext = storeContext;
        _storeService = storeService;
        _webHelper = webHelper;
        _logger = logger;
        _currencySettings = currencySettings;
        _payPlugPaymentSettings = payPlugPaymentSettings;
        _showDebugInfo = payPlugPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Private helpers

    /// <summary>
    /// Writes a debug message to the <see cref="ZENDATRALogger"/> when debug info is enabled.
    /// </summary>
    private async Task LogZendatraDebugAsync(string message)
    {
        // Both checks must pass; with debug info off, the logger is never asked whether it is
        // enabled.
        if (!_showDebugInfo || !await _zendatraLogger.IsEnabledAsync())
            return;

        _zendatraLogger.Log(message, ZENDATRALogger.CONST_BEHAVIOR_COMMON, source: PayPlugDefaults.ZendatraLogSource);
    }

    /// <summary>True when <paramref name="paymentId"/> starts with the payment id prefix.</summary>
    private static bool IsPaymentId(string paymentId)
        => !string.IsNullOrWhiteSpace(paymentId) && paymentId.StartsWith(PayPlugDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="cardId"/> is a saved card id.</summary>
    private static bool IsSavedCardId(string cardId)
        => !string.IsNullOrWhiteSpace(cardId) && cardId.StartsWith(PayPlugDefaults.SavedCardIdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Trims and length-caps string fields; <c>null</c>/empty is returned unchanged.</summary>
    private static string TrimTo(string value, int maxLength)
    {
        // Whitespace-only input is not caught here; it trims to an empty string below.
        if (string.IsNullOrEmpty(value))
            return value;

        // Trimming comes before the cap, so surrounding spaces never use up the length budget:
        // TrimTo("  abcdef ", 3) gives "abc".
        value = value.Trim();
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>Trims blank strings to <c>null</c> WITHOUT capping.</summary>
    private static string? NormalizeOptional(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Renders the plugin Description, preferring the <c>{AMOUNT}</c> placeholder.
    /// </summary>
    private string BuildDescription(PayPlugPaymentSettings settings, string amount)
    {
        // settings is dereferenced without a null fallback here, unlike the public members.
        var template = string.IsNullOrWhiteSpace(settings.Description)
            ? PayPlugDefaults.DefaultDescription
            : settings.Description;
        // With the placeholder, every occurrence is replaced and a null amount becomes empty.
        // Without it, a dash, the euro sign and the amount are appended to the template.
        var text = template.Contains(PayPlugDefaults.DescriptionAmountPlaceholder)
            ? template.Replace(PayPlugDefaults.DescriptionAmountPlaceholder, amount ?? string.Empty)
            : $"{template} — €{amount}".Trim();

        // The whole rendered text, template included, is capped, so a long template can cut off
        // the amount.
        return TrimTo(text, PayPlugDefaults.DescriptionMaxLength);
    }

    /// <summary>Payment metadata: order guid, customer guid, store id and mode.</summary>
    private JObject BuildMetadata(Guid orderGuid, Customer? customer, Store? store, string mode)
    {
        var metadata = new JObject { [PayPlugDefaults.MetadataOrderGuid] = orderGuid.ToString() };
        // A null customer stores a JSON null value rather than omitting the key.
        metadata[PayPlugDefaults.MetadataCustomerGuid] = customer?.CustomerGuid.ToString();
        // A missing store is sent as "0", formatted with the invariant culture so the digits never
        // vary with the server culture.
        metadata[PayPlugDefaults.MetadataStoreId] = (store?.Id ?? 0).ToString(CultureInfo.InvariantCulture);
        metadata[PayPlugDefaults.MetadataMode] = mode;
        return metadata;
    }

    /// <summary>True when the plugin authorizes only and the method supports deferred capture.</summary>
    private static bool IsDeferredCapture(PayPlugPaymentSettings settings, string methodId)
        => settings.TransactMode == TransactMode.Authorize && PayPlugMethodId.SupportsDeferred(methodId);

    #endregion

    #region Settings and methods

    public virtual async Task<PayPlugPaymentSettings> LoadSettingsAsync(int storeId)
    {
        // Loads the store-scoped values; a storeId of 0 gives the shared, non-overridden settings.
        return await _settingService.LoadSettingAsync<PayPlugPaymentSettings>(storeId);
    }

    /// <summary>
    /// <paramref name="live"/>, when given, overrides the stored sandbox flag (test connection).
    /// </summary>
    public virtual string GetApiKey(PayPlugPaymentSettings settings, bool? live = null)
    {
        settings ??= _payPlugPaymentSettings;

        // An explicit live flag wins over the stored sandbox setting: true always picks
        // LiveApiKey, false always picks TestApiKey, and null picks the key matching !UseSandbox.
        var apiKey = (live ?? !settings.UseSandbox) ? settings.LiveApiKey : settings.TestApiKey;
        // A key that is not set comes back as an empty string, never null.
        return apiKey?.Trim() ?? string.Empty;
    }

    public virtual bool IsTestMode(PayPlugPaymentSettings settings)
    {
        settings ??= _payPlugPaymentSettings;
        return settings.UseSandbox;
    }

    public virtual string GetWebhookUrl(PayPlugPaymentSettings settings)
    {
        // The base address comes from the web helper, so it follows the store location the helper
        // reports.
        var storeLocation = _webHelper.GetStoreLocation();
        if (!storeLocation.EndsWith(""))
            storeLocation += "";

        return storeLocation + PayPlugDefaults.WebhookUrl;
    }

    public virtual IList<string> GetEnabledMethods(PayPlugPaymentSettings settings)
    {
        settings ??= _payPlugPaymentSettings;

        // Accepts commas or semicolons, trims and lowercases each id, and drops unknown ids and
        // duplicates. For example, " A ;a," keeps one lowercase "a", and only if "a" is a known
        // id.
        var enabled = (settings.EnabledMethods ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(id => id.Trim().ToLowerInvariant())
            .Where(id => PayPlugMethodId.All.Contains(id))
            .Distinct()
            .ToList();

        if (!enabled.Any())
            enabled.Add("");

        // The result follows the order of PayPlugMethodId.All, not the order typed in the
        // settings.
        return PayPlugMethodId.All.Where(enabled.Contains).ToList();
    }

    public virtual bool IsMethodEnabled(PayPlugPaymentSettings settings, string methodId)
    {
        if (string.IsNullOrWhiteSpace(methodId))
            return false;

        // A saved-card method also needs AllowSaveCard plus a further enabled check. The recursive
        // call passes the original, possibly null, settings, which GetEnabledMethods handles.
        if (PayPlugMethodId.IsSavedCard(methodId))
            return (settings ?? _payPlugPaymentSettings).AllowSaveCard && IsMethodEnabled(settings, "");

        // Matching goes through PayPlugPaymentStatus.Is rather than a plain string compare.
        return GetEnabledMethods(settings).Any(id => PayPlugPaymentStatus.Is(id, methodId));
    }

    public virtual PayPlugMethodSelection GetSelectionFromOrder(Order order)
    {
        var selection = new PayPlugMethodSelection();
        // A missing order or empty XML gives a selection with default values instead of an error.
        if (order == null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
            return selection;

        try
        {
            var customValues = new CustomValues();
            // Any failure while parsing or reading the XML is caught below and also yields an
            // empty selection, so callers never see an exception from bad custom values.
            customValues.FillByXml(order.CustomValuesXml, false);

            // Names are matched case-insensitively and the first match wins.
            selection.Method = customValues
                .FirstOrDefault(value => string.Equals(value.Name, PayPlugDefaults.MethodCustomValue, StringComparison.OrdinalIgnoreCase))?.Value;
            var saveCard = customValues
                .FirstOrDefault(value => string.Equals(value.Name, PayPlugDefaults.SaveCardCustomValue, StringComparison.OrdinalIgnoreCase))?.Value;
            selection.SaveCard = string.Equals(saveCard, "", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return new PayPlugMethodSelection();
        }

        return selection;
    }

    #endregion

    #region Saved cards

    /// <summary>Generic attribute key of the saved card, separate for test and live mode.</summary>
    private string GetSavedCardAttributeKey(PayPlugPaymentSettings settings)
        => PayPlugDefaults.SavedCardAttribute + (IsTestMode(settings) ? "" : "");

    public virtual async Task<PayPlugSavedCard?> GetSavedCardAsync(Customer customer, Store store, PayPlugPaymentSettings settings)
    {
        // With no customer or store there is nothing to key the attribute on, so no card is
        // returned.
        if (customer == null || store == null)
            return null;

        settings ??= _payPlugPaymentSettings;

        // Only registered customers can have a saved card; for guests the attribute is never read.
        if (!await _customerService.IsRegisteredAsync(customer))
            return null;

        // The key is store-scoped and differs between test and live mode, so a card saved in one
        // mode is not seen in the other.
        var json = await _genericAttributeService.GetAttributeAsync<string>(customer, GetSavedCardAttributeKey(settings), store.Id);
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var savedCard = JsonConvert.DeserializeObject<PayPlugSavedCard>(json);
            // A value whose id lacks the saved-card prefix is treated as absent, but it is left
            // stored.
            if (savedCard == null || !IsSavedCardId(savedCard.Id))
                return null;

            // An expired card is removed locally by writing null to the attribute, so this getter
            // can change data. The card is not deleted at PayPlug.
            if (savedCard.IsExpired)
            {
                await _genericAttributeService.SaveAttributeAsync<string>(customer, GetSavedCardAttributeKey(settings), null, store.Id);
                return null;
            }

            return savedCard;
        }
        catch
        {
            // Malformed JSON yields null and the stored value stays as it is.
            return null;
        }
    }

    public virtual async Task ForgetSavedCardAsync(Customer customer, Store store, PayPlugPaymentSettings settings, bool deleteAtPayPlug)
    {
        if (customer == null || store == null)
            return;

        settings ??= _payPlugPaymentSettings;

        var key = GetSavedCardAttributeKey(settings);
        var json = await _genericAttributeService.GetAttributeAsync<string>(customer, key, store.Id);
        // With nothing stored, the method returns early and no API call is made.
        if (string.IsNullOrWhiteSpace(json))
            return;

        // Remote deletion is optional. If the stored JSON cannot be parsed, the exception is
        // logged as a warning below and local removal still runs.
        if (deleteAtPayPlug)
        {
            try
            {
                var savedCard = JsonConvert.DeserializeObject<PayPlugSavedCard>(json);
                if (savedCard != null && IsSavedCardId(savedCard.Id))
                    await _apiClient.DeleteCardAsync(savedCard.Id, GetApiKey(settings));
            }
            catch (PayPlugException ex) when (ex.IsNotFound)
            {
            }
            catch (Exception ex)
            {
                // A card already gone at PayPlug is ignored silently; other failures are only
                // logged, so local removal is never blocked.
                await _logger.WarningAsync($"{customer.Id}{ex.Message}", ex);
            }
        }

        // Once a value existed, the local attribute is always cleared, even if the remote delete
        // failed.
        await _genericAttributeService.SaveAttributeAsync<string>(customer, key, null, store.Id);
    }

    #endregion

    #region Currency

    public virtual async Task<Currency> GetEurCurrencyAsync()
    {
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // The currency code is compared case-insensitively, so a primary currency in euro is
        // returned without a second lookup.
        if (primaryCurrency != null && string.Equals(primaryCurrency.CurrencyCode, PayPlugDefaults.Currency, StringComparison.OrdinalIgnoreCase))
            return primaryCurrency;

        return await _currencyService.GetCurrencyByCodeAsync(PayPlugDefaults.Currency);
    }

    public virtual async Task<long> ToEurCentsAsync(decimal amountInPrimaryCurrency, Order? order = null)
    {
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        decimal eurAmount;
        string conversion;

        // Three sources of rate are tried in order: a euro primary currency needs no conversion,
        // then the rate stored on the order, then the store's euro currency record.
        if (primaryCurrency != null && string.Equals(primaryCurrency.CurrencyCode, PayPlugDefaults.Currency, StringComparison.OrdinalIgnoreCase))
        {
            eurAmount = amountInPrimaryCurrency;
            conversion = "";
        }
        else if (order != null && string.Equals(order.CustomerCurrencyCode, PayPlugDefaults.Currency, StringComparison.OrdinalIgnoreCase) && order.CurrencyRate > decimal.Zero)
        {
            // This uses the rate saved on the order, not the current one. For example, 100.00 in
            // the primary currency at rate 1.10 gives 110.00 EUR.
            eurAmount = amountInPrimaryCurrency * order.CurrencyRate;
            conversion = $"{order.CurrencyRate}";
        }
        else
        {
            var eurCurrency = await GetEurCurrencyOrThrowAsync();
            eurAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amountInPrimaryCurrency, eurCurrency);
            // The current rate of the store's euro currency is recorded only for the debug
            // message.
            conversion = $"{eurCurrency.Rate}";
        }

        var cents = PayPlugMoney.ToCents(eurAmount);

        // Checked here as well, so the debug string is not even built when debugging is off.
        if (_showDebugInfo)
            await LogZendatraDebugAsync($"{amountInPrimaryCurrency}{primaryCurrency?.CurrencyCode}{cents}{conversion}");

        return cents;
    }

    public virtual async Task<decimal> FromEurCentsAsync(long cents, Order? order = null)
    {
        var eurAmount = PayPlugMoney.FromCents(cents);

        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // When the primary currency is euro, the value from FromCents is returned without this
        // method's rounding.
        if (primaryCurrency != null && string.Equals(primaryCurrency.CurrencyCode, PayPlugDefaults.Currency, StringComparison.OrdinalIgnoreCase))
            return eurAmount;

        // This is the inverse of the order-rate branch in ToEurCentsAsync, rounded to 2 decimals
        // away from zero. For example, 10.00 EUR at rate 3 gives 3.33, so a round trip through
        // cents may not return the exact starting amount.
        if (order != null && string.Equals(order.CustomerCurrencyCode, PayPlugDefaults.Currency, StringComparison.OrdinalIgnoreCase) && order.CurrencyRate > decimal.Zero)
            return Math.Round(eurAmount / order.CurrencyRate, 2, MidpointRounding.AwayFromZero);

        var eurCurrency = await GetEurCurrencyOrThrowAsync();
        return Math.Round(await _currencyService.ConvertToPrimaryStoreCurrencyAsync(eurAmount, eurCurrency), 2, MidpointRounding.AwayFromZero);
    }

    #endregion

    #region Payment context

    /// <summary>
    /// Spreads <paramref name="amountCents"/> over the cart lines (scaled down when the lines
    /// exceed the amount) and adds one adjustment line for the remaining cents.
    /// </summary>
    private PayPlugPaymentContext BuildPaymentContext(IList<CartLine> lines, long amountCents, string deliveryLabel,
        string deliveryType, string expectedDeliveryDate, string adjustmentName)
    {
        var context = new PayPlugPaymentContext();

        // The total includes lines the loop later skips, such as zero or negative amounts, so
        // those lines still affect the ratio.
        var linesTotal = lines.Sum(line => line.AmountCents);
        // The ratio only ever scales down. When the amount exceeds the line total, the ratio is 1
        // and the excess goes to the adjustment line.
        var ratio = linesTotal > 0 && amountCents < linesTotal ? (decimal)amountCents / linesTotal : decimal.One;

        long allocated = 0;
        foreach (var line in lines)
        {
            // Lines with no quantity or a non-positive amount get no cart item of their own.
            if (line.Quantity < 1 || line.AmountCents <= 0)
                continue;

            // The floor is cast to long first, then divided by the quantity, which also truncates.
            // With lines of 600 cents (quantity 2) and 600 cents (quantity 1) and an amount of
            // 1000, the ratio is 1000/1200. The first line gives floor(499.99…)=499, then
            // 499/2=249 per unit and 498 in total; the second gives 499.
            var unitPrice = (long)Math.Floor(line.AmountCents * ratio) / line.Quantity;
            // A unit price that truncates to zero drops the line; its cents end up in the
            // remainder.
            if (unitPrice < 1)
                continue;

            var lineTotal = unitPrice * line.Quantity;
            // A line that would push the sum past amountCents is skipped, so the allocated total
            // never exceeds the amount.
            if (allocated + lineTotal > amountCents)
                continue;

            allocated += lineTotal;
            context.Cart.Add(new PayPlugCartItem
            {
                Brand = line.Brand,
                ExpectedDeliveryDate = expectedDeliveryDate,
                DeliveryLabel = deliveryLabel,
                DeliveryType = deliveryType,
                MerchantItemId = TrimTo(line.Sku, 100),
                Name = TrimTo(string.IsNullOrWhiteSpace(line.Name) ? line.Sku : line.Name, 100),
                Price = unitPrice,
                Quantity = line.Quantity,
                TotalAmount = lineTotal
            });
        }

        // For amountCents ≥ 0, the item totals always add up to exactly amountCents. In the
        // example, 998… rather 498 + 499 = 997 is allocated, leaving a remainder of 3 as a single
        // adjustment item.
        var remainder = amountCents - allocated;
        if (remainder > 0)
        {
            context.Cart.Add(new PayPlugCartItem
            {
                Brand = lines.FirstOrDefault()?.Brand ?? "",
                ExpectedDeliveryDate = expectedDeliveryDate,
                DeliveryLabel = deliveryLabel,
                DeliveryType = deliveryType,
                MerchantItemId = "",
                Name = TrimTo(string.IsNullOrWhiteSpace(adjustmentName) ? "" : adjustmentName, 100),
                Price = remainder,
                Quantity = 1,
                TotalAmount = remainder
            });
        }

        return context;
    }

    /// <summary>Expected delivery date (UTC), clamped to 0..60 days from now.</summary>
    private string GetExpectedDeliveryDate(PayPlugPaymentSettings settings)
    {
        // Out-of-range settings are clamped rather than rejected: 90 becomes 60 and -5 becomes 0.
        var days = settings.OneyExpectedDeliveryDays;
        if (days < 0)
            days = 0;
        if (days > 60)
            days = 60;

        // The date is counted from the current UTC time and formatted with the invariant culture.
        return DateTime.UtcNow.AddDays(days).ToString("", CultureInfo.InvariantCulture);
    }

    #endregion
}
