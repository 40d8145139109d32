// Stand-in of nopCommerce's Nop.Services.Localization (languages, locale resources, localized settings) for the PayPlug plugin.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace Nop.Services.Localization;

public interface ILanguageService
{
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);

    Task<Language> GetLanguageByIdAsync(int languageId);

    Task InsertLanguageAsync(Language language);
}

public class LanguageService(Repository<Language> languageRepository) : ILanguageService
{
    /// <summary>
    /// This stub ignores storeId, whereas nopCommerce keeps only the languages mapped to that store
    /// when the id is above zero.
    /// </summary>
    public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        => Task.FromResult<IList<Language>>(languageRepository.Table.Where(l => showHidden || l.Published)
            .OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToList());

    public Task<Language> GetLanguageByIdAsync(int languageId) => languageRepository.GetByIdAsync(languageId);

    public Task InsertLanguageAsync(Language language) => languageRepository.InsertAsync(language);
}

public interface ILocalizationService
{
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>The resource text for the language (working language when 0); when missing: <paramref name="defaultValue"/> if given,
    /// else "" when <paramref name="returnEmptyIfNotFound"/>, else the key.</summary>
    Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);

    /// <summary>Adds or updates the resources for one language, or for all languages when <paramref name="languageId"/> is null.</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

    /// <summary>The value saved for the language, else (when <paramref name="returnDefaultValue"/>) the setting's own value.</summary>
    Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId,
        bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();

    Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
        where TSettings : ISettings, new();

    /// <summary>The entity's value (entities are not localized in this stand-in).</summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
        where TEntity : BaseEntity;
}

public class LocalizationService(Repository<LocaleStringResource> resourceRepository, Repository<LocalizedProperty> localizedPropertyRepository,
    ILanguageService languageService, IWorkContext workContext, ILogger logger) : ILocalizationService
{
    private const string SettingKeyGroup = "Setting";

    private static string Normalize(string resourceName) => (resourceName ?? string.Empty).Trim().ToLowerInvariant();

    private LocaleStringResource Find(string resourceName, int languageId)
    {
        var name = Normalize(resourceName);
        return resourceRepository.Table.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName == name);
    }

    private async Task UpsertAsync(string resourceName, string resourceValue, int languageId)
    {
        var resource = Find(resourceName, languageId);
        if (resource == null)
            await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = languageId, ResourceName = Normalize(resourceName), ResourceValue = resourceValue });
        else
        {
            resource.ResourceValue = resourceValue;
            await resourceRepository.UpdateAsync(resource);
        }
    }

    public async Task<string> GetResourceAsync(string resourceKey)
        => await GetResourceAsync(resourceKey, (await workContext.GetWorkingLanguageAsync())?.Id ?? 0);

    public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
    {
        var resource = await GetLocaleStringResourceByNameAsync(resourceKey, languageId, logIfNotFound);
        if (resource != null)
            return resource.ResourceValue;
        if (!string.IsNullOrEmpty(defaultValue))
            return defaultValue;
        return returnEmptyIfNotFound ? string.Empty : resourceKey;
    }

    private async Task<LocaleStringResource> GetLocaleStringResourceByNameAsync(string resourceName, int languageId, bool logIfNotFound = true)
    {
        var resource = Find(resourceName, languageId);
        if (resource == null && logIfNotFound)
            await logger.WarningAsync($"Resource string ({resourceName}) is not found. Language ID = {languageId}");
        return resource;
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var languageIds = languageId.HasValue
            ? [languageId.Value]
            : (await languageService.GetAllLanguagesAsync(true)).Select(l => l.Id).ToList();
        foreach (var id in languageIds)
            foreach (var (name, value) in resources)
                await UpsertAsync(name, value, id);
    }

    public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = Normalize(resourceNamePrefix);
        foreach (var resource in resourceRepository.Table.Where(r => r.ResourceName.StartsWith(prefix) && (languageId == null || r.LanguageId == languageId)))
            await resourceRepository.DeleteAsync(resource);
    }

    private LocalizedProperty FindSettingValue(string key, int languageId)
        => localizedPropertyRepository.Table.FirstOrDefault(p => p.LocaleKeyGroup == SettingKeyGroup && p.LocaleKey == key && p.LanguageId == languageId);

    public Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId,
        bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
    {
        // This stub ignores storeId and ensureTwoPublishedLanguages, whereas nopCommerce looks up
        // the stored setting for the store, gives null when there is none, and with
        // ensureTwoPublishedLanguages uses a localized value only when at least two languages are
        // published.
        var localized = FindSettingValue(SettingService.GetKey(keySelector), languageId)?.LocaleValue;
        if (!string.IsNullOrEmpty(localized))
            return Task.FromResult(localized);
        return Task.FromResult(returnDefaultValue ? keySelector.Compile()(settings) : localized);
    }

    public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
        where TSettings : ISettings, new()
    {
        var key = SettingService.GetKey(keySelector);
        var property = FindSettingValue(key, languageId);
        // This stub stores an empty value as well, whereas nopCommerce deletes an existing
        // localized value when the new one is empty and does not insert an empty one.
        if (property == null)
            await localizedPropertyRepository.InsertAsync(new LocalizedProperty
            {
                LocaleKeyGroup = SettingKeyGroup, LocaleKey = key, LanguageId = languageId, LocaleValue = value
            });
        else
        {
            property.LocaleValue = value;
            await localizedPropertyRepository.UpdateAsync(property);
        }
    }

    public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
        where TEntity : BaseEntity
        => Task.FromResult(keySelector.Compile()(entity));
}
