// Stand-in of the nopCommerce host program: starts the host; --urls overrides its default address.
namespace NopHost;

public static class Program
{
    public static void Main(string[] args) =>
        HostApp.Create(new ConfigurationBuilder().AddCommandLine(args).Build()["urls"] ?? "http://127.0.0.1:5080").Run();
}
