// Stand-in of nopCommerce's Nop.Services.Configuration (settings stored per store) for the PayPlug plugin.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public static class NopSettingsDefaults
{
    /// <summary>Cache key of all settings.</summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
}

/// <summary>Settings stored per (name, store) as text; name is "typename.propertyname" in lower case; store 0 holds the shared value.</summary>
public interface ISettingService
{
    T LoadSetting<T>(int storeId = 0) where T : ISettings, new();

    ISettings LoadSetting(Type type, int storeId = 0);

    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new();

    /// <summary>Saves the value for the store when overridden (or for store 0), deletes the store's own value otherwise.</summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore,
        int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

    Task ClearCacheAsync();
}

public class SettingService(Repository<Setting> settingRepository, IStaticCacheManager staticCacheManager) : ISettingService
{
    internal static string GetKey(Type settingsType, string propertyName) => $"{settingsType.Name}.{propertyName}".ToLowerInvariant();

    internal static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");
        return GetKey(typeof(T), property.Name);
    }

    private static IEnumerable<PropertyInfo> GetProperties(Type type)
        => type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

    /// <summary>All settings by (name, store), cached until <see cref="ClearCacheAsync"/>.</summary>
    private Dictionary<(string Name, int StoreId), Setting> GetAllSettings()
        => staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey,
            () => settingRepository.Table.ToDictionary(s => (s.Name, s.StoreId))).GetAwaiter().GetResult();

    private string GetValue(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        var settings = GetAllSettings();
        key = key.Trim().ToLowerInvariant();
        if (settings.TryGetValue((key, storeId), out var setting))
            return setting.Value;
        return loadSharedValueIfNotFound && storeId > 0 && settings.TryGetValue((key, 0), out setting) ? setting.Value : null;
    }

    private async Task SetValueAsync(string key, string value, int storeId, bool clearCache)
    {
        key = key.Trim().ToLowerInvariant();
        var setting = settingRepository.Table.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);
        if (setting == null)
            await settingRepository.InsertAsync(new Setting { Name = key, Value = value ?? string.Empty, StoreId = storeId });
        else
        {
            setting.Value = value ?? string.Empty;
            await settingRepository.UpdateAsync(setting);
        }
        if (clearCache)
            await ClearCacheAsync();
    }

    private async Task DeleteValueAsync(string key, int? storeId, bool clearCache)
    {
        foreach (var setting in settingRepository.Table.Where(s => s.Name == key && (storeId == null || s.StoreId == storeId)))
            await settingRepository.DeleteAsync(setting);
        if (clearCache)
            await ClearCacheAsync();
    }

    public T LoadSetting<T>(int storeId = 0) where T : ISettings, new() => (T)LoadSetting(typeof(T), storeId);

    /// <summary>Fills each property from the store's value, else the shared (store 0) value, else keeps its default.</summary>
    public ISettings LoadSetting(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);
        foreach (var property in GetProperties(type))
        {
            var value = GetValue(GetKey(type, property.Name), storeId, true);
            if (value == null)
                continue;
            try
            {
                property.SetValue(settings, CommonHelper.FromText(value, property.PropertyType));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or Newtonsoft.Json.JsonException)
            {
                //a value that does not convert leaves the default
            }
        }
        return settings;
    }

    public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => Task.FromResult(LoadSetting<T>(storeId));

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetProperties(typeof(T)))
            await SetValueAsync(GetKey(typeof(T), property.Name), CommonHelper.ToText(property.GetValue(settings), property.PropertyType), storeId, false);
        await ClearCacheAsync();
    }

    public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new()
        => await SetValueAsync(GetKey(keySelector), CommonHelper.ToText(keySelector.Compile()(settings), typeof(TPropType)), storeId, clearCache);

    public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else if (storeId > 0)
            await DeleteValueAsync(GetKey(keySelector), storeId, clearCache);
    }

    public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
        => Task.FromResult(GetValue(GetKey(keySelector), storeId, false) != null);

    /// <summary>Deletes every property of <typeparamref name="T"/> for all stores.</summary>
    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        foreach (var property in GetProperties(typeof(T)))
            await DeleteValueAsync(GetKey(typeof(T), property.Name), null, false);
        await ClearCacheAsync();
    }

    public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        // In this stub, a null key throws at the Trim inside GetValue, whereas nopCommerce returns
        // defaultValue at once for a null or empty key.
        var value = GetValue(key, storeId, loadSharedValueIfNotFound);
        return Task.FromResult(value == null ? defaultValue : (T)CommonHelper.FromText(value, typeof(T)));
    }

    public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        => await SetValueAsync(key, CommonHelper.ToText(value, typeof(T)), storeId, clearCache);

    public async Task ClearCacheAsync() => await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
}
