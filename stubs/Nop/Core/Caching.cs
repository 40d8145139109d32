// Stand-in of nopCommerce's Nop.Core.Caching (cache keys and the static in-memory cache) for the PayPlug plugin.
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

/// <summary>A cache key (a format string until prepared with its parameters) and its lifetime in minutes.</summary>
public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    public string Key { get; protected set; }

    /// <summary>Minutes the value stays in the cache; 0 or less means not cached.</summary>
    public int CacheTime { get; set; } = 60;
}

/// <summary>Static cache shared by all requests.</summary>
public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);

    Task SetAsync(CacheKey key, object data);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
}

/// <summary>In-memory static cache with expiry.</summary>
public class MemoryCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new(StringComparer.OrdinalIgnoreCase);

    private static string Format(string key, object[] parameters)
        => parameters == null || parameters.Length == 0
            ? key
            : string.Format(CultureInfo.InvariantCulture, key, parameters.Select(p => p is BaseEntity entity ? entity.Id : p).ToArray());

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        => new(Format(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
            return (T)entry.Value;

        var value = await acquire();
        if (key.CacheTime > 0 && value != null)
            await SetAsync(key, value);
        return value;
    }

    public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

    public Task SetAsync(CacheKey key, object data)
    {
        if (key.CacheTime > 0)
            _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(Format(cacheKey.Key, cacheKeyParameters), out _);
        return Task.CompletedTask;
    }
}
