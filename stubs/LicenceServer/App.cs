// Stand-in for the licence server: every request, any method and path, is refused with 403.
namespace LicenceServerStandIn;

public static class App
{
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.Run(async ctx =>
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new { accepted = false, message = "Licence refused by the licence server stand-in." });
        });
        return app;
    }
}
