using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayPlugPayment.Helpers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Internal business logic shared by the PayPlug payment plugin: payment method
/// availability, customer address mapping, language and brand resolution, and
/// debug tracing.
/// </summary>
public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    #region Methods

    #region Payment method availability

    /// <summary>
    /// Determines which PayPlug payment methods are available for the current
    /// cart:
    ///
    /// • recurring payments are offered the standard method only;
    /// • the saved card is offered when saving cards is allowed and the
    ///   customer has a saved card, and it ranks first;
    /// • Oney is kept only when the amount is within the Oney limits, the
    ///   buyer phone number is not a landline, the cart quantity is within the
    ///   Oney limit and an email address is available — otherwise it is
    ///   filtered out.
    /// </summary>
    /// <param name="settings">Payment settings; when null, the manager's settings are used</param>
    /// <param name="store">Current store</param>
    /// <param name="customer">Current customer</param>
    /// <param name="cart">Current cart — skipped when null (recurring payment)</param>
    /// <param name="amountCents">Payment amount in cents</param>
    /// <param name="billingAddress">Billing address</param>
    /// <param name="recurring">True for a recurring (subscription) payment</param>
    /// <returns>Available method identifiers in display priority order</returns>
    public virtual async Task<IList<string>> GetPaymentMethodsAsync(PayPlugPaymentSettings settings,
        Store store, Customer customer,
        IList<ShoppingCartItem> cart,
        long amountCents, Address? billingAddress, bool recurring)
    {
        settings ??= _payPlugPaymentSettings;

        var enabled = GetEnabledMethods(settings);

        var available = new List<string>();
        var oneyFiltered = new List<string>();

        // Recurring payments use the standard method only.
        if (recurring)
        {
            if (enabled.Contains(PayPlugMethodId.Card))
                available.Add(PayPlugMethodId.Card);

            return available;
        }

        // Saved card first, then the enabled methods in their configured order.
        if (enabled.Contains(PayPlugMethodId.Card) && settings.AllowSaveCard &&
            await GetSavedCardAsync(customer, store, settings) is not null)
            available.Add(PayPlugMethodId.SavedCard);

        var oneyEligible = amountCents >= PayPlugDefaults.OneyMinAmountCents
                           && amountCents <= PayPlugDefaults.OneyMaxAmountCents;

        if (oneyEligible && enabled.Any(PayPlugMethodId.IsOney))
        {
            var country = billingAddress?.CountryId is not null
                ? await _countryService.GetCountryByIdAsync(billingAddress.CountryId.Value)
                : null;

            var phone = PayPlugLocaleHelper.NormalizePhone(billingAddress?.PhoneNumber, country?.TwoLetterIsoCode);

            if (phone is null || PayPlugLocaleHelper.IsMobile(phone) == false)
                oneyEligible = false;

            if (cart is not null && cart.Sum(sci => sci.Quantity) > PayPlugDefaults.OneyMaxCartQuantity)
                oneyEligible = false;

            if (billingAddress is null || (string.IsNullOrWhiteSpace(billingAddress.Email)
                                           && !Nop.Core.CommonHelper.IsValidEmail(customer?.Email)))
                oneyEligible = false;
        }

        foreach (var methodId in enabled)
        {
            if (PayPlugMethodId.IsOney(methodId) && !oneyEligible)
                oneyFiltered.Add(methodId);
            else
                available.Add(methodId);
        }

        // Trace the availability decision when debug logging is enabled — the
        // Oney eligibility checks are silent otherwise, which makes a method
        // simply not listed at checkout hard to diagnose.
        if (_showDebugInfo)
            await LogAsync($"Availability: amount={amountCents} recurring={recurring} available=[{string.Join(",", available)}] oneyFiltered=[{string.Join(",", oneyFiltered)}]");

        return available;
    }

    #endregion

    #region Brand and language

    /// <summary>
    /// Gets the name of the product's first manufacturer, falling back to the
    /// store name when the product has no named manufacturer.
    /// </summary>
    private async Task<string> GetBrandNameAsync(int productId, Store store)
    {
        try
        {
            var productManufacturer = (await _manufacturerService.GetProductManufacturersByProductIdAsync(productId, false)).FirstOrDefault();

            if (productManufacturer is not null)
            {
                var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(productManufacturer.ManufacturerId);

                if (manufacturer is not null && !string.IsNullOrWhiteSpace(manufacturer.Name))
                    return TrimTo(manufacturer.Name, 100);
            }
        }
        catch
        {
            // Manufacturer is a decorative enrichment; a missing row must
            // never break the payment page.
        }

        return TrimTo(string.IsNullOrWhiteSpace(store?.Name) ? "My Boutique" : store.Name, 100);
    }

    /// <summary>Resolves the PayPlug language code for a language or the working language.</summary>
    private async Task<string> ResolveLanguageAsync(int languageId)
    {
        Language language = null;

        if (languageId > 0)
            language = await _languageService.GetLanguageByIdAsync(languageId);

        language ??= await _workContext.GetWorkingLanguageAsync();

        return PayPlugLocaleHelper.MapLanguage(language?.LanguageCulture);
    }

    #endregion

    #region Logging

    /// <summary>Writes a debug-gated trace to the plugin log file.</summary>
    /// <param name="message">Message to log.</param>
    private async Task LogAsync(string message)
    {
        if (!_showDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion

    #region Customer address

    /// <summary>
    /// Builds a PayPlug customer address from a nopCommerce billing address.
    /// Returns null when the billing address misses PayPlug's required
    /// identity fields or has no country. The email falls back to the given
    /// email when the billing address has no valid one.
    /// </summary>
    private async Task<PayPlugAddress> BuildCustomerAddressAsync(Address billingAddress, string fallbackEmail, string language = null, string deliveryType = null)
    {
        if (billingAddress is null)
            return null;

        var countryId = billingAddress.CountryId;
        var country = countryId is null ? null : await _countryService.GetCountryByIdAsync(countryId.Value);

        if (country is null
            || string.IsNullOrWhiteSpace(country.TwoLetterIsoCode)
            || string.IsNullOrWhiteSpace(billingAddress.Address1)
            || string.IsNullOrWhiteSpace(billingAddress.City)
            || string.IsNullOrWhiteSpace(billingAddress.FirstName)
            || string.IsNullOrWhiteSpace(billingAddress.LastName))
            return null;

        var stateProvinceId = billingAddress.StateProvinceId;
        var stateProvince = stateProvinceId is null
            ? null
            : await _stateProvinceService.GetStateProvinceByIdAsync(stateProvinceId.Value);

        var email = Nop.Core.CommonHelper.IsValidEmail(billingAddress.Email)
            ? billingAddress.Email
            : Nop.Core.CommonHelper.IsValidEmail(fallbackEmail) ? fallbackEmail : null;

        var countryCode = country.TwoLetterIsoCode.ToUpperInvariant();

        var address = new PayPlugAddress
        {
            FirstName = TrimTo(billingAddress.FirstName, 100),
            LastName = TrimTo(billingAddress.LastName, 100),
            Email = email,
            CompanyName = NormalizeOptional(TrimTo(billingAddress.Company, 100)),
            Address1 = TrimTo(billingAddress.Address1, 255),
            Address2 = NormalizeOptional(TrimTo(billingAddress.Address2, 255)),
            Postcode = NormalizeOptional(TrimTo(billingAddress.ZipPostalCode, 16)),
            City = TrimTo(billingAddress.City, 100),
            State = stateProvince is null ? null : NormalizeOptional(string.IsNullOrWhiteSpace(stateProvince.Abbreviation) ? stateProvince.Name : stateProvince.Abbreviation),
            Country = countryCode,
            Language = language,
            DeliveryType = deliveryType
        };

        var phone = PayPlugLocaleHelper.NormalizePhone(billingAddress.PhoneNumber, countryCode);
        if (phone is not null)
        {
            if (PayPlugLocaleHelper.IsMobile(phone) == false)
                address.LandlinePhoneNumber = phone;
            else
                address.MobilePhoneNumber = phone;
        }

        // Fax is the other dial capture nopCommerce exposes — use it only as
        // a landline when no landline is set, never duplicating the mobile one.
        var fax = PayPlugLocaleHelper.NormalizePhone(billingAddress.FaxNumber, countryCode);

        if (fax is not null && address.LandlinePhoneNumber is null && !string.Equals(fax, address.MobilePhoneNumber))
            address.LandlinePhoneNumber = fax;

        return address;
    }

    #endregion

    #endregion
}
