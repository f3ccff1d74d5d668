/*
 * Passes the app's log calls unchanged to the Core Diag methods, with Write going to Info, Warn to
 * Warn and Error to Error.
 */
using Galvilia.Core.Diagnostics;

namespace Galvilia.App.Services;

/// <summary>App-side shim over the Core's <see cref="Diag"/>.</summary>
public static class AppLog
{
    public static void Write(string area, string message) => Diag.Info(area, message);

    public static void Warn(string area, string message) => Diag.Warn(area, message);

    public static void Error(string area, string message) => Diag.Error(area, message);
}
