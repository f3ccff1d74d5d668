namespace Galvilia.App.Services;

/// <summary>The interface's type scale, in device-independent pixels (FS_115 is 11.5).</summary>
public static class Theme
{
    public const double FS_11 = 11;
    public const double FS_115 = 11.5;
}
