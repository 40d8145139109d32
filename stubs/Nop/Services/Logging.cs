// Stand-in of nopCommerce's Nop.Services.Logging (the platform log, written to the console) for the PayPlug plugin.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}

public class DefaultLogger : ILogger
{
    /// <summary>
    /// Only prints to the console, dropping the customer; nopCommerce stores a database log record.
    /// </summary>
    private static Task InsertLog(string level, string message, Exception exception)
    {
        Console.WriteLine($"[nop {level}] {message}{(exception == null ? string.Empty : Environment.NewLine + exception)}");
        return Task.CompletedTask;
    }

    public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertLog("Warning", message, exception);

    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertLog("Error", message, exception);
}
