using System;
using System.Collections.Concurrent;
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

    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        var semaphore = _locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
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

            // Nettoyage paresseux : retire le sémaphore au plus tôt pour
            // éviter une fuite mémoire si des commandes non finalisées
            // restent en pending durablement.
            if (_semaphore.CurrentCount == 1)
            {
                _locks.TryRemove(_orderGuid, out _);
            }
        }
    }
}
