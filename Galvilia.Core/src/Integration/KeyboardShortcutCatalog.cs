/*
 * Builds a localized, read-only list of shortcut sections and derives from it a set of normalized
 * key-combination signatures. Each keyboard Item gets its signature from Signatures.Normalize,
 * while mouse rows get none; DeclaredSignatures gathers the non-null signatures once, when the
 * class is first used. Signatures.FromWpf turns WPF key and modifier text into the same format, so
 * the two sides can be compared as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Integration;

/// <summary>
/// 「全局快捷键一览」(`Ctrl+/`)的**数据**。只放"能查"的内容 —— 快捷键没有用户可调的值(也不触发任何东西),所以用
/// 一份只读清单而**不是**设置项。
///
/// 快捷键的**单一事实源**是视图代码里的按键处理分支;这里是它们的文档化投影。为了不让文档漂移,测试会把这里的每一组
/// 组合键的签名(见 <see cref="Signatures"/>)跟视图里的按键处理对上。改快捷键时:同一处改代码,也改这里。
///
/// 每一组修饰键在前、主键在后;键名用 Ctrl / Alt / Shift / Delete / Enter / Esc / A 这样的写法,方向键用箭头。
/// 板块标题、条目标题和补充说明都经 Loc.L 翻译(组合键本身是国际通用键名,无需翻译)。
/// </summary>
public static class KeyboardShortcutCatalog
{
    /// <summary>"字幕列表"板块在 <see cref="Sections"/> 里的下标。</summary>
    public const int SubtitleListSectionIndex = 2;

    /// <summary>
    /// The list is rebuilt on every read, so Loc.L runs again and the titles follow the current
    /// language. The section order must keep the subtitle-list section at index 2, because
    /// SubtitleListSectionIndex points there.
    /// </summary>
    public static IReadOnlyList<Section> Sections =>
        [
            new Section(
                Loc.L("通用"),
                [
                    new Item(["Ctrl", "O"], Loc.L("导入文件"), Loc.L("转换页 / 播放器：选择文件…；字幕页：导入视频…；批量字幕：加入视频…")),
                    new Item(["Ctrl", "/"], Loc.L("打开这张快捷键速查表")),
                    new Item(["Ctrl", ","], Loc.L("打开设置")),
                    new Item(["Esc"], Loc.L("关闭弹窗 / 退出全屏预览")),
                    new Item(["Enter"], Loc.L("弹窗里确认")),
                ]),
            new Section(
                Loc.L("文件列表（转换页）"),
                [
                    new Item(["Ctrl", "A"], Loc.L("选中全部文件"), Loc.L("有搜索词时只选搜到的；光标在输入框里时是全选文字")),
                    new Item(["Shift", Loc.L("点击")], Loc.L("从上次点的那个连选到这一个"), Mouse: true),
                    new Item(["Ctrl", Loc.L("点击")], Loc.L("加选 / 取消选中这一个"), Mouse: true),
                ]),
            new Section(
                Loc.L("字幕列表（字幕页）"),
                [
                    new Item(["Ctrl", "A"], Loc.L("选中全部字幕行")),
                    new Item(["Ctrl", "C"], Loc.L("把选中的几行复制成 SRT")),
                    new Item(["Ctrl", "V"], Loc.L("从剪贴板粘贴字幕"), Loc.L("粘贴到选中行的下方")),
                    new Item(["Ctrl", "Alt", "M"], Loc.L("合并选中的行"), Loc.L("要选中 2 行以上")),
                    new Item(["Ctrl", "Shift", "S"], Loc.L("拆分选中的那一行"), Loc.L("只选中 1 行时可用")),
                    new Item(["Delete"], Loc.L("删除选中的行")),
                    new Item(["↑", "↓"], Loc.L("上下移动选中行")),
                    new Item(["Ctrl", "F"], Loc.L("查找替换")),
                    new Item(["Ctrl", "Z"], Loc.L("撤销")),
                    new Item(["Ctrl", "Y"], Loc.L("重做")),
                    new Item(["Ctrl", "Shift", "Z"], Loc.L("重做")),
                ]),
            new Section(
                Loc.L("字幕与视频对位（字幕页）"),
                [
                    new Item(["Ctrl", "L"], Loc.L("定位到当前播放位置那一行")),
                    new Item(["Ctrl", "Shift", "L"], Loc.L("把播放头跳到选中那条字幕"), Loc.L("只选中 1 条时可用")),
                ]),
        ];

    /// <summary>所有能用键盘按的组合(去掉纯鼠标操作)的签名集合,供测试跟视图源码对齐。</summary>
    public static IReadOnlySet<string> DeclaredSignatures { get; } =
        Sections.SelectMany(s => s.Items).Select(i => i.Signature).OfType<string>().ToHashSet(StringComparer.Ordinal);

    /// <summary>一行快捷键。</summary>
    /// <param name="Keys">修饰键在前、主键在后;方向键用箭头。</param>
    /// <param name="Title">这个快捷键干什么。</param>
    /// <param name="Note">可选的补充说明。</param>
    /// <param name="Mouse">这一行是**鼠标操作**(Shift/Ctrl + 点击),在组合键之后加一个"点击";不能用键盘按,
    /// 没有签名。</param>
    public sealed record Item(IReadOnlyList<string> Keys, string Title, string? Note = null, bool Mouse = false)
    {
        /// <summary>这一行在"能用键盘按"上的**签名** —— 就是测试拿去跟视图源码对齐的那一份。</summary>
        public string? Signature => Mouse ? null : Signatures.Normalize(Keys);
    }

    public sealed record Section(string Title, IReadOnlyList<Item> Items);

    /// <summary>组合键 → 一个稳定的签名串。这是清单和视图源码之间**唯一的对齐依据**:两边都过这里,才能互相核对。</summary>
    public static class Signatures
    {
        // 签名里修饰键的固定顺序;只认这三种写法,其他修饰键得不到签名。
        private static readonly string[] ModifierOrder = ["Ctrl", "Alt", "Shift"];

        /// <summary>修饰键按固定顺序收敛(而不是"写到前面的就排前面"),再接上主键 —— 同一组组合键写法不同也落到同一个签名。</summary>
        public static string? Normalize(IReadOnlyList<string> keys)
        {
            // Without this guard, an empty list would make keys[^1] throw below.
            if (keys.Count == 0) return null;

            // Every key but the last counts as a modifier, e.g. ["Ctrl","Alt","M"] gives
            // ["Ctrl","Alt"]. For ["↑","↓"] the "↑" lands here, is not a modifier, and so the row
            // gets no signature.
            var givenModifiers = keys.Take(keys.Count - 1).ToList();
            // The match is exact and case-sensitive, so "ctrl" or "Control" returns null.
            if (givenModifiers.Any(m => !ModifierOrder.Contains(m)))
                return null;

            // Walking ModifierOrder fixes the order and collapses duplicates, e.g.
            // ["Shift","Ctrl","S"] gives Ctrl, Shift.
            var modifiers = ModifierOrder.Where(givenModifiers.Contains).ToList();
            // Upper-casing makes "a" and "A" agree. Symbols such as "/" and "," stay the same.
            var key = keys[^1].ToUpperInvariant();
            // 不带修饰键的组合只有 Delete 有签名,其余(Esc / Enter / 方向键)不参与对齐。
            if (modifiers.Count == 0) return key == "DELETE" ? "Delete" : null;
            // e.g. ["Ctrl","Shift","S"] becomes "Ctrl+Shift+S", and ["Ctrl","/"] becomes "Ctrl+/".
            return string.Join("+", modifiers) + "+" + key;
        }

        /// <summary>WPF 的键名(e.Key 的枚举文本)+ 修饰键,归一成跟清单同款的签名。</summary>
        public static string FromWpf(string key, string modifiers)
        {
            // Null modifiers count as none. Commas are accepted because WPF ModifierKeys flags
            // print as "Control, Shift". Unknown names such as "Windows" pass through unchanged
            // and later make Normalize return null.
            var mods = (modifiers ?? "").Split(['+', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(m => m switch { "Control" or "Ctrl" => "Ctrl", "Alt" => "Alt", "Shift" => "Shift", _ => m }).ToList();

            // OEM key names are mapped to the characters the catalog uses, e.g. "OemQuestion"
            // becomes "/" and "D5" becomes "5".
            var k = key switch
            {
                "OemQuestion" or "Oem2" or "Divide" => "/",
                "OemComma" => ",",
                "Delete" => "Delete",
                // 主键行上敲出来的数字 e.Key 是 D1-D9 / D0,去掉前面的 'D'。
                _ when key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) => key[1..],
                _ => key.ToUpperInvariant(),
            };

            var keys = mods.Append(k).ToList();
            // When Normalize gives null (for example "Escape" with no modifiers, or "Windows+A"),
            // the raw parts are joined instead. The result is never null and falls outside the
            // catalog's signature forms.
            return Normalize(keys) ?? string.Join("+", keys);
        }
    }
}
