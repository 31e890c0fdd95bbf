/*
 * Static front over a BepInEx log source, reachable in every file through the global ILogger
 * alias. Setup or SetupFromInit must run before any logging call, since every call dereferences
 * the source; Ready reports whether that has happened. Each f-variant formats with string.Format
 * and forwards to its plain counterpart, and debug output is dropped unless Config.ConfigMgr.Debug
 * is set.
 */
global using ILogger = Skins.Logger;
using BepInEx.Logging;

namespace Skins;

internal static class Logger
{
    private static ManualLogSource _mLogSource;
    public static bool Ready => _mLogSource != null;

    public static void Setup()
    {
        _mLogSource = BepInEx.Logging.Logger.CreateLogSource(Plugin.GUID);
    }
    
    public static void SetupFromInit(ManualLogSource logSource)
    {
        _mLogSource = logSource;
    }

    /// <summary>
    /// Callers must pass a non-null message, since ToString is called on it directly.
    /// </summary>
    private static string Format(object data)
    {
        return data.ToString();
    }

    public static void Debug(object msg)
    {
        if (Config.ConfigMgr.Debug)
            _mLogSource.LogDebug(Format(msg));
    }

    public static void Debugf(string fmt, params object[] args)
    {
        // Checking the flag here skips the string.Format work when debug output is off.
        if (Config.ConfigMgr.Debug)
            Debug(string.Format(fmt, args));
    }

    public static void Info(object msg)
    {
        _mLogSource.LogInfo(Format(msg));
    }

    public static void Infof(string fmt, params object[] args)
    {
        Info(string.Format(fmt, args));
    }

    public static void Warn(object msg)
    {
        _mLogSource.LogWarning(Format(msg));
    }
    
    public static void Warnf(string fmt, params object[] args)
    {
        Warn(string.Format(fmt, args));
    }
    public static void Error(object msg)
    {
        _mLogSource.LogError(Format(msg));
    }

    public static void Errorf(string fmt, params object[] args)
    {
        Error(string.Format(fmt, args));
    }

    public static void Fatal(object msg)
    {
        _mLogSource.LogFatal(Format(msg));
    }

    public static void Fatalf(string fmt, params object[] args)
    {
        Fatal(string.Format(fmt, args));
    }
}
