using System.Text;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Represents the plugin's debug log file, kept in the host's App_Data folder
/// </summary>
public class ZENDATRALogger
{
    /// <summary>
    /// The behavior of an ordinary log line
    /// </summary>
    public const string CONST_BEHAVIOR_COMMON = "COMMON";

    private static readonly object _fileLock = new();

    private readonly INopFileProvider _fileProvider;
    private readonly ISettingService _settingService;

    public ZENDATRALogger(INopFileProvider fileProvider, ISettingService settingService)
    {
        _fileProvider = fileProvider;
        _settingService = settingService;
    }

    /// <summary>
    /// Gets the full path of the log file
    /// </summary>
    public string GetLogFilePath() => _fileProvider.MapPath($"~/App_Data/{PluginLog.SystemName}.log");

    /// <summary>
    /// Gets a value indicating whether the debug setting is on
    /// </summary>
    public async Task<bool> IsEnabledAsync() => (await _settingService.LoadSettingAsync<PayPlugPaymentSettings>()).showDebugInfo;

    /// <summary>
    /// Appends a message to the log file
    /// </summary>
    public Task LogMessageAsync(string message)
    {
        Log(message, CONST_BEHAVIOR_COMMON, PluginLog.SystemName);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Appends a message of a behavior and a source to the log file
    /// </summary>
    public void Log(string message, string behavior, string source)
    {
        var path = GetLogFilePath();
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{behavior}] [{source}] {message}{Environment.NewLine}";
        lock (_fileLock)
        {
            _fileProvider.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, line, Encoding.UTF8);
        }
    }

    /// <summary>
    /// Deletes the log file
    /// </summary>
    public void ClearLogFile()
    {
        lock (_fileLock)
            _fileProvider.DeleteFile(GetLogFilePath());
    }

    /// <summary>
    /// Reads the log file; null when there is none
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        return _fileProvider.FileExists(path) ? await _fileProvider.ReadAllBytesAsync(path) : null;
    }
}
