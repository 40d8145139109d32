// Stand-in of nopCommerce's Nop.Services.Customers (customers, roles, customer addresses) for the PayPlug plugin.
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);

    Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);

    /// <summary>The first registered customer, else the first customer: the current customer when the session names none.</summary>
    Task<Customer> GetDefaultCustomerAsync();

    Task InsertCustomerAsync(Customer customer);

    Task UpdateCustomerAsync(Customer customer);

    /// <summary>Gives the customer a role by system name (see <see cref="NopCustomerDefaults"/>).</summary>
    Task AddCustomerRoleAsync(Customer customer, string roleSystemName);

    Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);

    Task<Address> GetCustomerBillingAddressAsync(Customer customer);

    Task<Address> GetCustomerShippingAddressAsync(Customer customer);
}

public class CustomerService(Repository<Customer> customerRepository, Repository<CustomerRoleMapping> roleRepository,
    Repository<Address> addressRepository) : ICustomerService
{
    private bool IsInRole(Customer customer, string roleSystemName)
        => customer != null && roleRepository.Table.Any(r => r.CustomerId == customer.Id && r.RoleSystemName == roleSystemName);

    public Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);

    public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid)
        => Task.FromResult(customerRepository.Table.FirstOrDefault(c => c.CustomerGuid == customerGuid));

    public Task<Customer> GetDefaultCustomerAsync()
    {
        var customers = customerRepository.Table;
        return Task.FromResult(customers.FirstOrDefault(c => IsInRole(c, NopCustomerDefaults.RegisteredRoleName)) ?? customers.FirstOrDefault());
    }

    public Task InsertCustomerAsync(Customer customer)
    {
        if (customer.CustomerGuid == Guid.Empty)
            customer.CustomerGuid = Guid.NewGuid();
        return customerRepository.InsertAsync(customer);
    }

    public Task UpdateCustomerAsync(Customer customer) => customerRepository.UpdateAsync(customer);

    public async Task AddCustomerRoleAsync(Customer customer, string roleSystemName)
    {
        if (!IsInRole(customer, roleSystemName))
            await roleRepository.InsertAsync(new CustomerRoleMapping { CustomerId = customer.Id, RoleSystemName = roleSystemName });
    }

    /// <summary>
    /// This stub ignores onlyActiveCustomerRoles and matches the role mapping alone, whereas
    /// nopCommerce skips inactive roles when it is true.
    /// </summary>
    public Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        => Task.FromResult(IsInRole(customer, NopCustomerDefaults.RegisteredRoleName));

    public async Task<Address> GetCustomerBillingAddressAsync(Customer customer)
        => customer?.BillingAddressId is int id ? await addressRepository.GetByIdAsync(id) : null;

    public async Task<Address> GetCustomerShippingAddressAsync(Customer customer)
        => customer?.ShippingAddressId is int id ? await addressRepository.GetByIdAsync(id) : null;
}
