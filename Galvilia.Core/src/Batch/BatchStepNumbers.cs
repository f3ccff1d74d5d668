/*
 * Gives the banner number of each step for translating and non-translating runs.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Batch;

/// 步骤横幅的编号：翻译时为 1→2→3→4→5→6；不翻译时没有翻译步，
/// 其后的排版、规则与输出、开始依次前移为 3、4、5。
public sealed record BatchStepNumbers(
    int Choose,
    int Produce,
    int? Translate,
    int Layout,
    int RulesAndOutput,
    int Start)
{
    /// <summary>
    /// Without translation, Translate is null and the later steps move down by one.
    /// </summary>
    public static BatchStepNumbers For(bool translates)
        => translates
            ? new BatchStepNumbers(1, 2, 3, 4, 5, 6)
            : new BatchStepNumbers(1, 2, null, 3, 4, 5);
}
