namespace Galvilia.Core.Diagnostics;

/// <summary>How serious a diagnostics line is.</summary>
public enum DiagLevel
{
    Info,
    Warn,
    Error,
}

/// <summary>
/// The one logging entry point of Core and App. Until the App sets <see cref="Log"/> (or when
/// opening it failed) every call does nothing, and a failing write never reaches the caller.
/// </summary>
public static class Diag
{
    public static DiagnosticLog? Log { get; set; }

    public static void Info(string area, string message) => Write(DiagLevel.Info, area, message);

    public static void Warn(string area, string message) => Write(DiagLevel.Warn, area, message);

    public static void Error(string area, string message) => Write(DiagLevel.Error, area, message);

    public static void Write(DiagLevel level, string area, string message)
    {
        try { Log?.Write(level, area, message); }
        catch (Exception) { } // logging must never break the work being logged
    }
}
