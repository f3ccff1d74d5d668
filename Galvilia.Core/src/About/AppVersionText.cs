namespace Galvilia.Core.About;

/// <summary>The product version as people read it, taken from the build's informational version.</summary>
public static class AppVersionText
{
    /// <summary>"1.4.2+abc123" → "1.4.2"; null when the build carries no version.</summary>
    public static string? FromInformational(string? informational)
    {
        if (string.IsNullOrWhiteSpace(informational)) return null;
        var plus = informational.IndexOf('+');
        return plus < 0 ? informational.Trim() : informational[..plus].Trim();
    }

    /// <summary>The version line shown in the window, e.g. "v1.4.2"; empty when unknown.</summary>
    public static string Display(string? informational) =>
        FromInformational(informational) is { } version ? "v" + version : "";
}
