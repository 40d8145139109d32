using PayPlugPayment.Tests.Support;
using Xunit;

namespace PayPlugPayment.Tests.Jobs;

[Collection(StoreCollection.Name)]
public class SmokeTests(StoreFixture fixture)
{
    [Fact]
    public async Task Host_serves_pages()
    {
        using var browser = new Browser();
        Assert.Contains("Espresso", await browser.GetPageAsync("/"));
        Assert.Contains("payplug-warnings", await browser.GetPageAsync("/checkout/paymentinfo"));
        Assert.NotNull(fixture.Services);
    }
}
