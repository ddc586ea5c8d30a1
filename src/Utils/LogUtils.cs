/*
 * Holds the plugin's log source for static logging; until Init runs, every call is silently
 * dropped.
 */
using BepInEx.Logging;

namespace PrivaFen.Utils;

public static class LogUtils
{
  static ManualLogSource _sink;

  public static void Init(ManualLogSource source)
  {
    _sink = source;
  }

  public static void LogInfo(string message) => _sink?.LogInfo(message);
  public static void LogWarning(string message) => _sink?.LogWarning(message);
  public static void LogError(string message) => _sink?.LogError(message);
}
