using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Helpers;

/// <summary>
/// Verrou process-local par commande pour éviter la double finalisation
/// (webhook + retour browser concurrents).
/// </summary>
public static class PayPlugOrderLock
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();
    private static readonly Dictionary<Guid, int> _users = new();

    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        SemaphoreSlim semaphore;
        lock (_users)
        {
            semaphore = _locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
            _users[orderGuid] = _users.GetValueOrDefault(orderGuid) + 1;
        }
        var acquired = await semaphore.WaitAsync(timeoutMs);
        return new LockReleaser(orderGuid, semaphore, acquired);
    }

    private sealed class LockReleaser : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly SemaphoreSlim _semaphore;
        private readonly bool _acquired;
        private bool _disposed;

        public LockReleaser(Guid orderGuid, SemaphoreSlim semaphore, bool acquired)
        {
            _orderGuid = orderGuid;
            _semaphore = semaphore;
            _acquired = acquired;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_acquired)
                _semaphore.Release();

            // Nettoyage paresseux : retire le sémaphore dès que plus aucune
            // requête ne le tient ni ne l'attend, pour éviter une fuite mémoire
            // si des commandes non finalisées restent en pending durablement.
            lock (_users)
            {
                if (--_users[_orderGuid] == 0)
                {
                    _users.Remove(_orderGuid);
                    _locks.TryRemove(_orderGuid, out _);
                }
            }
        }
    }
}
