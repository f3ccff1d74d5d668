using System.Text;

namespace Galvilia.Core.Diagnostics;

/// <summary>Renders a program and its arguments as one Windows command line, for logs and copy-paste.</summary>
public static class CommandLineText
{
    /// <summary>Each argument is quoted the way CommandLineToArgvW reads it back: only when it is empty or
    /// holds a space, tab or quote, with backslashes doubled before a quote and at the end.</summary>
    public static string Format(string exe, IEnumerable<string> args)
        => string.Join(' ', args.Prepend(exe).Select(Quote));

    private static string Quote(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0) return arg;
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { backslashes++; continue; }
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
