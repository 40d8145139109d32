// Starts the licence server stand-in; --urls overrides its default address.
namespace LicenceServerStandIn;

public static class Program
{
    public static void Main(string[] args) =>
        App.Create(new ConfigurationBuilder().AddCommandLine(args).Build()["urls"] ?? "http://127.0.0.1:5082").Run();
}
