/*
 * Encodes and decodes one line of JSON that describes an external launch (an intent plus file
 * paths), and merges runs of such requests. Serialize writes version 1, the lower-cased intent
 * name and a paths array. TryParse reverses that and turns any bad line into null instead of
 * throwing. Coalesce folds a sequence so that each run of adjacent requests with the same intent
 * becomes one request.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galvilia.Core.Integration;

/// <summary>
/// 已经在运行时收到的一次外部激活：<c>Galvilia.exe</c> + 路径(s) + <see cref="ExternalIntent"/>
/// （双击关联 / 拖到图标 / “打开方式”）。一次一行，格式 <c>{"v":1,"intent":"open|compress|remux","paths":["...","..."]}</c>。
/// </summary>
public sealed record ExternalRequest(
    ExternalIntent Intent,
    IReadOnlyList<string> Paths)
{
    /// <summary>序列化成一行 JSON。</summary>
    public string Serialize()
    {
        // Each path becomes its own JSON string node, in the order the paths are listed.
        var paths = new JsonArray();
        foreach (var path in Paths) paths.Add(path);
        // The intent name is lower-cased, so Compress becomes "compress", which is the spelling
        // TryParse's switch expects.
        return new JsonObject
        {
            ["v"] = 1,
            ["intent"] = Intent.ToString().ToLowerInvariant(),
            ["paths"] = paths,
        }.ToJsonString();
    }

    /// <summary>解析一行 JSON。坏行（不是 JSON / 未知 intent / 没有 paths 数组）返回 null（调用方忽略这一行）。</summary>
    public static ExternalRequest? TryParse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;

        try
        {
            // Valid JSON that is an array or a scalar is rejected here, not only malformed text.
            if (JsonNode.Parse(line) is not JsonObject value) return null;
            // The match is case-sensitive, so "Open" yields null. A non-string intent, such as a
            // number, makes GetValue throw InvalidOperationException, which the catch below turns
            // into null.
            var intent = value["intent"]?.GetValue<string>() switch
            {
                "open" => ExternalIntent.Open,
                "compress" => ExternalIntent.Compress,
                "remux" => ExternalIntent.Remux,
                _ => (ExternalIntent?)null,
            };
            if (intent is null) return null;
            if (value["paths"] is not JsonArray array) return null;

            var paths = new List<string>();
            foreach (var node in array)
            {
                // Null entries and empty strings are dropped, so ["a",null,""] gives ["a"]. A
                // paths array with nothing usable still returns a request with zero paths. A
                // non-string entry throws and rejects the whole line.
                var text = node?.GetValue<string>();
                if (!string.IsNullOrEmpty(text)) paths.Add(text);
            }

            return new ExternalRequest(intent.Value, paths);
        }
        catch (Exception mistake) when (mistake is JsonException or InvalidOperationException or FormatException)
        {
            // Only the three exception types named in the filter become null; any other exception
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>把连续同意图的多条请求合并成一条（参数顺序原样拼接）。</summary>
    public static IReadOnlyList<ExternalRequest> Coalesce(IEnumerable<ExternalRequest> requests)
    {
        var merged = new List<ExternalRequest>();
        foreach (var next in requests)
        {
            // Only neighbours merge. Open[a], Open[b], Compress[c], Open[d] gives Open[a,b],
            // Compress[c], Open[d].
            if (merged.Count > 0 && merged[^1].Intent == next.Intent)
            {
                // The with-expression builds a new record whose Paths are the earlier paths
                // followed by the new ones, and puts it in the last slot.
                merged[^1] = merged[^1] with
                {
                    Paths = [.. merged[^1].Paths, .. next.Paths],
                };
            }
            else
            {
                merged.Add(next);
            }
        }

        // An empty input gives an empty list.
        return merged;
    }
}

/// <summary>What an external launch asks for. Serialized as the lower-cased name.</summary>
public enum ExternalIntent
{
    Open,
    Compress,
    Remux,
}
