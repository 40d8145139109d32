using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Models;
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
#if !NOP_INTERNAL
using Nop.Core;
using Nop.Core.Caching;
#endif
using Nop.Services;
using Nop.Services.Configuration;
#if !NOP_INTERNAL
using Nop.Services.Directory;
#endif
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Controllers;

public class PayPlugPaymentSettingsController : BaseAdminController
{
    private readonly IPayPlugPaymentManager _payPlugPaymentManager;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreService _storeService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private bool _showDebugInfo;
    private readonly TestDataPlugin _nopCommerceData;
    private readonly ZENDATRALogger _zendatraLogger;

    public PayPlugPaymentSettingsController(IPayPlugPaymentManager payPlugPaymentManager, ISettingService settingService,
        IStaticCacheManager staticCacheManager, ILanguageService languageService, ILocalizationService localizationService,
        INotificationService notificationService, IStoreService storeService, IStoreContext storeContext, IWorkContext workContext, IWebHelper webHelper,
        ILogger logger, PayPlugPaymentSettings payPlugPaymentSettings, TestDataPlugin nopCommerceData, ZENDATRALogger zendatraLogger)
    {
        _payPlugPaymentManager = payPlugPaymentManager;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _nopCommerceData = nopCommerceData;
        _showDebugInfo = payPlugPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    private async Task DebugAsync(string message)
    {
        if (_showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    private string GetViewName(string viewName) => PluginLog.Folder + "Views/" + viewName + ".cshtml";

    private void ErrorNotification(string message, bool encode = true) => _notificationService.ErrorNotification(message, encode);

    private void WarningNotification(string message, bool encode = true) => _notificationService.WarningNotification(message, encode);

    private void SuccessNotification(string message, bool encode = true) => _notificationService.SuccessNotification(message, encode);

    private async Task PrepareLocalesAsync(ConfigurationModel model, PayPlugPaymentSettings settings)
    {
        foreach (var method in PayPlugMethodId.All)
        {
            var nameKey = PayPlugMethodId.NameResourceKey(method);
            var hintKey = PayPlugMethodId.HintResourceKey(method);

            var name  = await _localizationService.GetResourceAsync(nameKey);
            var hint  = await _localizationService.GetResourceAsync(hintKey, (await _workContext.GetWorkingLanguageAsync()).Id, false, "", true);

            model.AvailableMethods.Add(new ConfigurationModel.PayPlugMethodListModel
            {
                Id       = method,
                Name     = string.IsNullOrWhiteSpace(name) ? method : name,
                Hint     = hint,
                Selected = _payPlugPaymentManager.IsMethodEnabled(settings, method),
            });
        }
    }

    private static string BuildEnabledMethodsCsv(ConfigurationModel model)
    {
        var valid = (model.SelectedMethodIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim().ToLowerInvariant())
            .Where(id => PayPlugMethodId.All.Contains(id))
            .Distinct()
            .ToList();

        valid = PayPlugMethodId.All.Where(valid.Contains).ToList();

        if (!valid.Any())
            return PayPlugMethodId.Card;
        return string.Join(",", valid);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure()
    {
        await InstallLocaleResources.UpdateAsync();
        var storeConfiguration = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var payPlugPaymentSettings = await _settingService.LoadSettingAsync<PayPlugPaymentSettings>(storeConfiguration);
        var model = new ConfigurationModel
        {
            UseSandbox                            = payPlugPaymentSettings.UseSandbox,
            TestApiKey                            = payPlugPaymentSettings.TestApiKey,
            LiveApiKey                            = payPlugPaymentSettings.LiveApiKey,
            WebhookUrl                            = _payPlugPaymentManager.GetWebhookUrl(payPlugPaymentSettings),
            TransactModeId                        = (int) payPlugPaymentSettings.TransactMode,
            CreateOrderModeId                     = (int) payPlugPaymentSettings.CreateOrderMode,
            PaymentFlowId                         = (int) payPlugPaymentSettings.PaymentFlow,
            UseIntegratedPayment                  = payPlugPaymentSettings.UseIntegratedPayment,
            SkipPaymentInfo                       = payPlugPaymentSettings.SkipPaymentInfo,
            Force3ds                              = payPlugPaymentSettings.Force3ds,
            AllowSaveCard                         = payPlugPaymentSettings.AllowSaveCard,
            OneyExpectedDeliveryDays              = payPlugPaymentSettings.OneyExpectedDeliveryDays,
            Description                           = payPlugPaymentSettings.Description,
            RedirectionTip                        = payPlugPaymentSettings.RedirectionTip,
            AdditionalFee                         = payPlugPaymentSettings.AdditionalFee,
            AdditionalFeePercentage               = payPlugPaymentSettings.AdditionalFeePercentage,
            showDebugInfo                         = payPlugPaymentSettings.showDebugInfo,
            SerialNumber                          = payPlugPaymentSettings.SerialNumber,
            TransactModeValues                    = await payPlugPaymentSettings.TransactMode.ToSelectListAsync(),
            CreateOrderModeValues                 = await payPlugPaymentSettings.CreateOrderMode.ToSelectListAsync(),
            PaymentFlowValues                     = await payPlugPaymentSettings.PaymentFlow.ToSelectListAsync(),
            ActiveStoreScopeConfiguration         = storeConfiguration,
        };

        await AddLocalesAsync<ConfigurationModel.ConfigurationLocalizedModel>(_languageService, model.Locales, async (locale, languageId) =>
        {
            locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(payPlugPaymentSettings, x => x.RedirectionTip, languageId, 0, false, false);
        });

        await PrepareLocalesAsync(model, payPlugPaymentSettings);

        if (!string.IsNullOrWhiteSpace(_payPlugPaymentManager.GetApiKey(payPlugPaymentSettings)))
        {
            model.ApiMode = await _localizationService.GetResourceAsync(_payPlugPaymentManager.IsTestMode(payPlugPaymentSettings) ? "Common.Test" : "Common.Live");
        }

        if (await _payPlugPaymentManager.GetEurCurrencyAsync() == null)
        {
            model.CurrencyWarning = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Warning.NoEurCurrency");
        }

        model.LicenseStatus = await _nopCommerceData.GetLicenseStatusAsync();
        model.StoreUrl = await _nopCommerceData.GetStoreUrlAsync();
        model.TrialPeriodEnd = _nopCommerceData.GetTrialPeriodEnd();

        if (storeConfiguration > 0)
        {
            model.UseSandbox_OverrideForStore                = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.UseSandbox, storeConfiguration);
            model.TestApiKey_OverrideForStore                = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.TestApiKey, storeConfiguration);
            model.LiveApiKey_OverrideForStore                = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.LiveApiKey, storeConfiguration);
            model.TransactModeId_OverrideForStore            = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.TransactMode, storeConfiguration);
            model.PaymentFlowId_OverrideForStore             = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.PaymentFlow, storeConfiguration);
            model.UseIntegratedPayment_OverrideForStore      = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.UseIntegratedPayment, storeConfiguration);
            model.EnabledMethods_OverrideForStore            = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.EnabledMethods, storeConfiguration);
            model.OneyExpectedDeliveryDays_OverrideForStore  = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.OneyExpectedDeliveryDays, storeConfiguration);
            model.CreateOrderModeId_OverrideForStore         = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.CreateOrderMode, storeConfiguration);
            model.SkipPaymentInfo_OverrideForStore           = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.SkipPaymentInfo, storeConfiguration);
            model.Force3ds_OverrideForStore                  = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.Force3ds, storeConfiguration);
            model.AllowSaveCard_OverrideForStore             = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.AllowSaveCard, storeConfiguration);
            model.Description_OverrideForStore               = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.Description, storeConfiguration);
            model.RedirectionTip_OverrideForStore            = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.RedirectionTip, storeConfiguration);
            model.AdditionalFee_OverrideForStore             = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.AdditionalFee, storeConfiguration);
            model.AdditionalFeePercentage_OverrideForStore   = await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.AdditionalFeePercentage, storeConfiguration);
        }

        if (_nopCommerceData.HasErrors())
        {
            foreach (var error in _nopCommerceData.GetErrors())
            {
                ErrorNotification(error);
            }
        }

        await PrintWarningAboutLicenceAsync();

        var webhookUrl = model.WebhookUrl ?? "";
        if (webhookUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) || webhookUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            var message = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Warning.LocalHostWebhook");
            WarningNotification(message);
        }

        return View(GetViewName("Configuration"), model);
    }

    [HttpPost]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
            return await Configure();

        var storeConfiguration = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var payPlugPaymentSettings = await _settingService.LoadSettingAsync<PayPlugPaymentSettings>(storeConfiguration);

        payPlugPaymentSettings.UseSandbox                = model.UseSandbox;
        payPlugPaymentSettings.TestApiKey                = (model.TestApiKey ?? "").Trim();
        payPlugPaymentSettings.LiveApiKey                = (model.LiveApiKey ?? "").Trim();
        payPlugPaymentSettings.TransactMode              = (TransactMode) model.TransactModeId;
        payPlugPaymentSettings.CreateOrderMode           = (CreateOrderMode) model.CreateOrderModeId;
        payPlugPaymentSettings.PaymentFlow               = (PaymentFlow) model.PaymentFlowId;

        if (payPlugPaymentSettings.PaymentFlow == PaymentFlow.HostedCheckout)
        {
            payPlugPaymentSettings.CreateOrderMode = CreateOrderMode.AfterPayment;
        }

        payPlugPaymentSettings.UseIntegratedPayment      = model.UseIntegratedPayment;
        payPlugPaymentSettings.EnabledMethods            = BuildEnabledMethodsCsv(model);
        payPlugPaymentSettings.OneyExpectedDeliveryDays  = model.OneyExpectedDeliveryDays < 0 ? 0 : model.OneyExpectedDeliveryDays > 60 ? 60 : model.OneyExpectedDeliveryDays;
        payPlugPaymentSettings.SkipPaymentInfo           = model.SkipPaymentInfo;
        payPlugPaymentSettings.Force3ds                  = model.Force3ds;
        payPlugPaymentSettings.AllowSaveCard             = model.AllowSaveCard;
        payPlugPaymentSettings.Description               = (model.Description ?? "").Replace('<', ' ').Replace('>', ' ').Trim();
        if (string.IsNullOrWhiteSpace(payPlugPaymentSettings.Description))
        {
            payPlugPaymentSettings.Description           = "";
        }
        else if (payPlugPaymentSettings.Description.Length > PayPlugDefaults.DescriptionMaxLength)
        {
            payPlugPaymentSettings.Description           = payPlugPaymentSettings.Description.Substring(0, PayPlugDefaults.DescriptionMaxLength);
        }
        payPlugPaymentSettings.RedirectionTip            = (model.RedirectionTip ?? "").Trim();
        payPlugPaymentSettings.AdditionalFee             = model.AdditionalFee;
        payPlugPaymentSettings.AdditionalFeePercentage   = model.AdditionalFeePercentage;
        payPlugPaymentSettings.showDebugInfo             = model.showDebugInfo;
        payPlugPaymentSettings.SerialNumber              = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

        await _settingService.SaveSettingAsync(payPlugPaymentSettings, x => x.showDebugInfo, clearCache: false);
        await _settingService.SaveSettingAsync(payPlugPaymentSettings, x => x.SerialNumber, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.UseSandbox,                model.UseSandbox_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.TestApiKey,                model.TestApiKey_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.LiveApiKey,                model.LiveApiKey_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.TransactMode,              model.TransactModeId_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.PaymentFlow,               model.PaymentFlowId_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.UseIntegratedPayment,      model.UseIntegratedPayment_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.EnabledMethods,            model.EnabledMethods_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.OneyExpectedDeliveryDays,  model.OneyExpectedDeliveryDays_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.CreateOrderMode,           model.CreateOrderModeId_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.SkipPaymentInfo,           model.SkipPaymentInfo_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.Force3ds,                  model.Force3ds_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.AllowSaveCard,             model.AllowSaveCard_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.Description,               model.Description_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.RedirectionTip,            model.RedirectionTip_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.AdditionalFee,             model.AdditionalFee_OverrideForStore, storeConfiguration, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPlugPaymentSettings, x => x.AdditionalFeePercentage,   model.AdditionalFeePercentage_OverrideForStore, storeConfiguration, false);

        await _settingService.ClearCacheAsync();

        if (!await _settingService.SettingExistsAsync(payPlugPaymentSettings, x => x.RedirectionTip, 0))
        {
            await _settingService.SaveSettingAsync(payPlugPaymentSettings, x => x.RedirectionTip, 0);
        }

        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        foreach (var localized in model.Locales)
        {
            await _localizationService.SaveLocalizedSettingAsync(payPlugPaymentSettings,
                x => x.RedirectionTip,
                localized.LanguageId,
                (localized.RedirectionTip ?? "").Trim());
        }

        await _nopCommerceData.RefreshRegisterAsync();

        var testApiKey = payPlugPaymentSettings.TestApiKey ?? "";
        var liveApiKey = payPlugPaymentSettings.LiveApiKey ?? "";
        if (!string.IsNullOrWhiteSpace(testApiKey) && !testApiKey.StartsWith(PayPlugApiKey.TestPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var message = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Error.InvalidTestApiKey");
            WarningNotification(message);
        }
        if (!string.IsNullOrWhiteSpace(liveApiKey) && !liveApiKey.StartsWith(PayPlugApiKey.LivePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var message = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Error.InvalidLiveApiKey");
            WarningNotification(message);
        }
        if (payPlugPaymentSettings.UseSandbox && string.IsNullOrWhiteSpace(testApiKey))
        {
            var message = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Warning.KeyIsNotConfigured");
            WarningNotification(message);
        }
        if (!payPlugPaymentSettings.UseSandbox && string.IsNullOrWhiteSpace(liveApiKey))
        {
            var message = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Warning.KeyIsNotConfigured");
            WarningNotification(message);
        }

        if (payPlugPaymentSettings.TransactMode == TransactMode.CaptureLater)
        {
            var message = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Warning.CaptureLaterNotSupported");
            WarningNotification(message);
        }

        if (_showDebugInfo || model.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync($"PayPlug settings saved. Store={storeConfiguration}, Sandbox={payPlugPaymentSettings.UseSandbox}, " +
                $"TestApiKeyPresent={(string.IsNullOrWhiteSpace(testApiKey) ? "NO" : "YES")}, LiveApiKeyPresent={(string.IsNullOrWhiteSpace(liveApiKey) ? "NO" : "YES")}, " +
                $"TransactMode={payPlugPaymentSettings.TransactMode}, PaymentFlow={payPlugPaymentSettings.PaymentFlow}, " +
                $"CreateOrderMode={payPlugPaymentSettings.CreateOrderMode}, Integrated={payPlugPaymentSettings.UseIntegratedPayment}, Methods={payPlugPaymentSettings.EnabledMethods}");
        }

        var successMessage = await _localizationService.GetResourceAsync("Plugins.Payments.PayPlug.Success");
        SuccessNotification(successMessage);
        return await Configure();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public IActionResult ClearLogFile()
    {
        _zendatraLogger.ClearLogFile();

        return RedirectToAction("Configure", "PayPlugPaymentSettings", new { Message = "Log file cleared" });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> GetLogFile()
    {
        var logBytes = await _zendatraLogger.ReadAllBytesAsync();

        if (logBytes != null)
        {
            return File(logBytes, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
        }

        return RedirectToAction("Configure", "PayPlugPaymentSettings", new { Message = "Logfile was not found" });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> ExtendTrial()
    {
        if (!await _nopCommerceData.RenewTrialPeriodAsync())
        {
            await DebugAsync(_nopCommerceData.GetDebug());
            if (_nopCommerceData.HasErrors())
            {
                foreach (var error in _nopCommerceData.GetErrors())
                {
                    ErrorNotification(error);
                }
            }
        }
        else
        {
            SuccessNotification("Success!");
        }

        return RedirectToAction("Configure", "PayPlugPaymentSettings", new { Message = "Done" });
    }

    private async Task PrintWarningAboutLicenceAsync()
    {
        var message = await _nopCommerceData.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
        {
            ErrorNotification(message);
        }
    }
}
