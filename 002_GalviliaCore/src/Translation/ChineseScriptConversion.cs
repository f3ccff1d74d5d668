namespace Galvilia.Core.Translation;

/// <summary>简繁转换。</summary>
public static partial class ChineseScriptConversion
{
    /// <summary>目标是中文时怎么处理简繁。批量会话按名字存盘，名字不要改。</summary>
    public enum Mode
    {
        None,
        SimplifiedToTraditional,
        Idiomatic,
    }

    /// <summary>转换方向。</summary>
    public enum Direction
    {
        SimplifiedToTraditional,
        TraditionalToSimplified,
    }
}
