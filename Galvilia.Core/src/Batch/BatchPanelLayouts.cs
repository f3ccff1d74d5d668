/*
 * Converts the panel layout enum to and from its settings key.
 */
namespace Galvilia.Core.Batch;

/// 批量卡片面板布局的键与解析。设置里只存键。
public static class BatchPanelLayouts
{
    /// 新用户默认布局。
    public const BatchPanelLayout Default = BatchPanelLayout.Step;

    /// <summary>
    /// Key throws for any value outside the two known layouts. Parse accepts exactly the strings
    /// Key produces.
    /// </summary>
    public static string Key(BatchPanelLayout layout) => layout switch
    {
        BatchPanelLayout.Step => "step",
        BatchPanelLayout.Classic => "classic",
        _ => throw new ArgumentOutOfRangeException(nameof(layout)),
    };

    /// 识别已知键（区分大小写），识别不了返回 null（调用方保留默认）。
    public static BatchPanelLayout? Parse(string? key) => key switch
    {
        "step" => BatchPanelLayout.Step,
        "classic" => BatchPanelLayout.Classic,
        _ => null,
    };
}
