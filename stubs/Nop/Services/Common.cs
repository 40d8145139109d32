// Stand-in of nopCommerce's Nop.Services.Common (generic attributes, addresses) for the PayPlug plugin.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

/// <summary>Values attached to entities by key and store; simple types as text, complex ones as JSON.</summary>
public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>Saves the value; null or the type's default deletes it.</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public class GenericAttributeService(Repository<GenericAttribute> attributeRepository) : IGenericAttributeService
{
    private GenericAttribute Find(BaseEntity entity, string key, int storeId)
        => attributeRepository.Table.FirstOrDefault(a => a.KeyGroup == entity.GetType().Name && a.EntityId == entity.Id
            && a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));

    public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        // This stub does not reject a null entity up front, unlike nopCommerce, which throws
        // ArgumentNullException for it.
        var attribute = Find(entity, key, storeId);
        return Task.FromResult(attribute == null || string.IsNullOrEmpty(attribute.Value)
            ? defaultValue
            : (TPropType)CommonHelper.FromText(attribute.Value, typeof(TPropType)));
    }

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var attribute = Find(entity, key, storeId);
        var text = CommonHelper.ToText(value, typeof(TPropType));
        if (EqualityComparer<TPropType>.Default.Equals(value, default) || string.IsNullOrEmpty(text))
        {
            if (attribute != null)
                await attributeRepository.DeleteAsync(attribute);
        }
        else if (attribute == null)
            await attributeRepository.InsertAsync(new GenericAttribute
            {
                KeyGroup = entity.GetType().Name, EntityId = entity.Id, Key = key, Value = text, StoreId = storeId
            });
        else
        {
            attribute.Value = text;
            await attributeRepository.UpdateAsync(attribute);
        }
    }
}

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);

    Task InsertAddressAsync(Address address);
}

public class AddressService(Repository<Address> addressRepository) : IAddressService
{
    public Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);

    public Task InsertAddressAsync(Address address) => addressRepository.InsertAsync(address);
}
