// Stand-in of nopCommerce's Nop.Services.Stores (stores) for the PayPlug plugin.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

/// <summary>
/// Stores come from one in-memory Repository table, listed by display order, then id.
/// </summary>
public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();

    Task<Store> GetStoreByIdAsync(int storeId);

    Task InsertStoreAsync(Store store);
}

public class StoreService(Repository<Store> storeRepository) : IStoreService
{
    public Task<IList<Store>> GetAllStoresAsync()
        => Task.FromResult<IList<Store>>(storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList());

    public Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);

    public Task InsertStoreAsync(Store store) => storeRepository.InsertAsync(store);
}
