// Stand-in of the nopCommerce host program: the home page (the cart) and the cart refill.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Orders;

namespace NopHost.Controllers;

public class HomeController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
    IOrderTotalCalculationService orderTotalCalculationService, Repository<Product> productRepository) : HostController
{
    /// <summary>
    /// Index renders the cart lines, the cart total and all products, where nopCommerce's home page
    /// shows the store's front page with no cart.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        var cart = await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart,
            (await storeContext.GetCurrentStoreAsync()).Id);
        var products = productRepository.Table;
        var lines = new List<CartLine>();
        foreach (var item in cart)
            lines.Add(new CartLine(item, products.FirstOrDefault(p => p.Id == item.ProductId),
                (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal));
        var total = cart.Any() ? (await orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal : 0m;
        return View(new HomeModel(lines, total, products));
    }

    /// <summary>Empties the cart and adds the given products (productId[i] × quantity[i]); none given: the shippable product × 2.</summary>
    [HttpPost("/cart/refill")]
    public async Task<IActionResult> Refill(int[] productId, int[] quantity)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        await shoppingCartService.ClearShoppingCartAsync(customer, store.Id);

        var products = productRepository.Table;
        if (productId.Length == 0)
            (productId, quantity) = ([products.First(p => p.IsShipEnabled && !p.IsRecurring && !p.IsDownload).Id], [2]);
        for (var i = 0; i < productId.Length; i++)
            if (products.FirstOrDefault(p => p.Id == productId[i]) is { } product)
                await shoppingCartService.AddToCartAsync(customer, product, ShoppingCartType.ShoppingCart, store.Id,
                    i < quantity.Length && quantity[i] > 0 ? quantity[i] : 1);
        return RedirectToRoute("HomePage");
    }
}
