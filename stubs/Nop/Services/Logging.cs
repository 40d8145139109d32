// Stand-in of nopCommerce's Nop.Services.Logging (the platform log, kept in memory and written to the console) for the PayPlug plugin.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Logging;

public class LogEntry
{
    public string Level { get; set; }
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null, Customer customer = null);

    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);

    /// <summary>The entries logged so far, oldest first.</summary>
    IList<LogEntry> GetAllLogs();
}

public class DefaultLogger : ILogger
{
    private readonly List<LogEntry> _entries = [];

    private Task InsertLog(string level, string message, Exception exception)
    {
        var entry = new LogEntry { Level = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow };
        lock (_entries)
            _entries.Add(entry);
        Console.WriteLine($"[nop {level}] {message}{(exception == null ? string.Empty : Environment.NewLine + exception)}");
        return Task.CompletedTask;
    }

    public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => InsertLog("Information", message, exception);

    public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertLog("Warning", message, exception);

    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertLog("Error", message, exception);

    public IList<LogEntry> GetAllLogs()
    {
        lock (_entries)
            return _entries.ToList();
    }
}
