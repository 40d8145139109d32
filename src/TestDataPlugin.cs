using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Nop.Services.Helpers;

namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Represents the plugin's licence client: the trial period and the registration with the licence server
/// </summary>
public class TestDataPlugin
{
    /// <summary>
    /// The length of the trial period in days
    /// </summary>
    public const int TrialDays = 30;

    /// <summary>
    /// The setting holding the trial start (UTC, round-trip format)
    /// </summary>
    public const string TrialStartSettingKey = "payplugpaymentsettings.trialstartutc";

    /// <summary>
    /// The environment variable holding the licence server address
    /// </summary>
    public const string LicenceUrlVariable = "PAYPLUG_LICENCE_URL";

    //set only when the licence server accepted a registration
    private static bool _registered;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly List<string> _errors = new();
    private string _debug;
    private DateTime? _trialStart;

    public TestDataPlugin(IHttpClientFactory httpClientFactory, ISettingService settingService, IWebHelper webHelper)
    {
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    private async Task<DateTime> GetTrialStartAsync()
    {
        if (_trialStart.HasValue)
            return _trialStart.Value;

        var stored = await _settingService.GetSettingByKeyAsync<string>(TrialStartSettingKey);
        if (!DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start))
        {
            start = DateTime.UtcNow;
            await _settingService.SetSettingAsync(TrialStartSettingKey, start.ToString("o", CultureInfo.InvariantCulture));
        }

        _trialStart = start;
        return start;
    }

    private async Task<bool> AskLicenceServerAsync(string action, object body)
    {
        var serverUrl = Environment.GetEnvironmentVariable(LicenceUrlVariable);
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            _errors.Add("No licence server is configured: the licence request was refused.");
            return false;
        }

        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var response = await client.PostAsync(serverUrl.TrimEnd('/') + "/" + action,
                new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            _debug = $"Licence server {action}: {(int)response.StatusCode} {text}";

            JObject answer = null;
            try { answer = JObject.Parse(text); } catch (JsonException) { }

            if (response.IsSuccessStatusCode && answer?["accepted"]?.Type == JTokenType.Boolean && answer["accepted"].Value<bool>())
                return true;

            _errors.Add(answer?["message"]?.ToString() ?? $"The licence server refused the request ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            _debug = $"Licence server {action}: {ex}";
            _errors.Add($"The licence server could not be reached: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Gets the licence status
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (_registered)
            return LicenseStatus.Registered;

        return DateTime.UtcNow < (await GetTrialStartAsync()).AddDays(TrialDays) ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
    }

    /// <summary>
    /// Gets the text about the licence status; empty when registered
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Registered => string.Empty,
            LicenseStatus.Trial => $"Trial version: the trial period ends on {GetTrialPeriodEnd()}. Register a serial number on the configuration page.",
            LicenseStatus.TrialExpired => "The trial period has expired: the PayPlug payment form is disabled until a serial number is registered.",
            _ => "The licence has expired: the PayPlug payment form is disabled until the licence is renewed."
        };
    }

    /// <summary>
    /// Gets the last day of the trial period
    /// </summary>
    public string GetTrialPeriodEnd() =>
        GetTrialStartAsync().GetAwaiter().GetResult().AddDays(TrialDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gets the store URL sent to the licence server
    /// </summary>
    public Task<string> GetStoreUrlAsync() => Task.FromResult(_webHelper.GetStoreLocation());

    /// <summary>
    /// Sends the saved serial number and the store URL to the licence server
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var settings = await _settingService.LoadSettingAsync<PayPlugPaymentSettings>();
        if (string.IsNullOrWhiteSpace(settings.SerialNumber))
            return;

        _registered = await AskLicenceServerAsync("register",
            new { serialNumber = settings.SerialNumber, storeUrl = await GetStoreUrlAsync(), systemName = PluginLog.SystemName });
    }

    /// <summary>
    /// Asks the licence server for more trial
    /// </summary>
    /// <returns>True when the licence server granted a new trial period</returns>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        if (!await AskLicenceServerAsync("trial", new { storeUrl = await GetStoreUrlAsync(), systemName = PluginLog.SystemName }))
            return false;

        _trialStart = DateTime.UtcNow;
        await _settingService.SetSettingAsync(TrialStartSettingKey, _trialStart.Value.ToString("o", CultureInfo.InvariantCulture));
        return true;
    }

    public bool HasErrors() => _errors.Any();

    public IList<string> GetErrors() => _errors;

    public string GetDebug() => _debug;
}
