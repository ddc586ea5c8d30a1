// Stand-in for the loader's BepInEx.Logging: a log source that writes its lines to the console.
using System;

namespace BepInEx.Logging;

public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public class ManualLogSource
{
    public string SourceName { get; }

    /// <summary>Every line logged, for the host to read; the console shows them too.</summary>
    public static event Action<LogLevel, string, string> Logged;

    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public void Log(LogLevel level, object data)
    {
        var text = data?.ToString();
        Logged?.Invoke(level, SourceName, text);
        Console.Error.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
    }

    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
}
