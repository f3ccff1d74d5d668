/*
 * Defines the JSON wire contract shared with the BreezeWhisper service: request and response
 * records, the capability report and the error-code strings. Every payload is serialized and read
 * through the single `Json` options instance, so property names go out in camelCase and null
 * optional members are omitted. `Deserialize` is the common entry point for reading replies. It
 * turns malformed bodies into null rather than exceptions. A client would check
 * `Capability.IsCompatible` before trusting the version-1 payloads, and would poll `JobSnapshot`
 * until `IsTerminal`.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvilia.Core.BreezeWhisper;

/// <summary>
/// Shared wire contract between the client app and BreezeWhisper.
/// </summary>
public static class BreezeWhisperContract
{
    public const int Version = 1;
    public const string AppId = "BreezeWhisper";
    public const string ClientName = "Galvilia";
    public const int DefaultPort = 7860;

    /// <summary>
    /// Names are matched case-insensitively on read. Because nulls are skipped on write, unset
    /// nullable request fields such as `LanguageHint` or `Model` are left out of the body entirely,
    /// while non-nullable ones like `WantWordTimestamps` are always sent.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Parses a contract (or loose) JSON response. Returns null when the body is
    /// not valid JSON so callers can handle partial responses uniformly.
    /// </summary>
    public static T? Deserialize<T>(string json) where T : class
    {
        // Only JsonException is caught, so any other exception from the serializer still reaches
        // the caller. A body that is the literal `null` also yields null, so callers cannot tell
        // it apart from a parse failure.
        try
        {
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // MARK: - Shared payloads

    public sealed record TranscribeRequest
    {
        /// <summary>
        /// Requests stamp the current contract version by default. Response records below default
        /// to 0 when the key is missing.
        /// </summary>
        public int ContractVersion { get; init; } = Version;
        public required string AudioPath { get; init; }
        public double? AudioDurationSeconds { get; init; }
        public string? LanguageHint { get; init; }
        public string? Model { get; init; }
        public string? ZhVariant { get; init; }
        /// <summary>
        /// Defaults to true, and as a non-nullable bool it is written even when false.
        /// </summary>
        public bool WantWordTimestamps { get; init; } = true;
        public string ClientName { get; init; } = BreezeWhisperContract.ClientName;
        public string? ClientVersion { get; init; }
    }

    // Word-level timing. Deconstructible as (Start, End, Text) so consumers can
    // write `foreach (var (start, end, text) in word.Words)`.
    public sealed record WordTiming(double Start, double End, string Text);

    public sealed record Segment
    {
        public double Start { get; init; }
        public double End { get; init; }
        /// <summary>
        /// Defaults to empty so a segment without a text key never yields a null string.
        /// </summary>
        public string Text { get; init; } = "";
        public string? Language { get; init; }
        public string? Speaker { get; init; }
        public IReadOnlyList<WordTiming>? Words { get; init; }
    }

    public sealed record JobSnapshot
    {
        public int ContractVersion { get; init; }
        public string? JobID { get; init; }
        /// <summary>
        /// Defaults to empty when the key is absent, which `IsTerminal` treats as still running.
        /// </summary>
        public string Status { get; init; } = "";
        public string? Phase { get; init; }
        public double Fraction { get; init; }
        public string? Message { get; init; }
        public double UpdatedAt { get; init; }
        public string? Engine { get; init; }
        public string? Model { get; init; }
        public string? Language { get; init; }
        public string? Watermark { get; init; }
        public IReadOnlyList<Segment>? Segments { get; init; }
        public string? ErrorCode { get; init; }
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// The match is exact and case-sensitive on the value. For example "succeeded" is terminal,
        /// but "Succeeded", "running" or "" are not, so a poller would keep waiting on them.
        /// </summary>
        public bool IsTerminal => Status is "succeeded" or "failed" or "cancelled";
    }

    /// <summary>
    /// Translation request. Defaults to the "hymt2" translation engine.
    /// </summary>
    public sealed record TranslateRequest
    {
        public int ContractVersion { get; init; } = Version;
        public required IReadOnlyList<string> Texts { get; init; }
        public required string TargetLanguage { get; init; }
        /// <summary>
        /// Non-nullable, so the engine name is always serialized even when left at its default.
        /// </summary>
        public string TranslationEngine { get; init; } = "hymt2";
        public string ClientName { get; init; } = BreezeWhisperContract.ClientName;
        public string? ClientVersion { get; init; }
    }

    public sealed record TranslateResponse
    {
        public int ContractVersion { get; init; }
        public string Status { get; init; } = "";
        public string? Engine { get; init; }
        public string? Model { get; init; }
        public IReadOnlyList<string>? Translations { get; init; }
        /// <summary>
        /// Stays 0 when the response omits the key.
        /// </summary>
        public int FailedCount { get; init; }
        public string? ErrorCode { get; init; }
        public string? ErrorMessage { get; init; }
    }

    // MARK: - Capability payload

    public sealed record TranscribeModel(
        string Engine,
        string Model,
        bool Ready,
        bool Available);

    public sealed record Capability
    {
        public int ContractVersion { get; init; }
        public string? Status { get; init; }
        public string? App { get; init; }
        public IReadOnlyList<int>? SupportedContractVersions { get; init; }
        /// <summary>
        /// Capability flags are nullable so a missing key can be told apart from an explicit false.
        /// </summary>
        public bool? IsPro { get; init; }
        public bool? RequiresPro { get; init; }
        public string? DefaultModel { get; init; }
        public bool? ModelReady { get; init; }
        public IReadOnlyList<TranscribeModel>? TranscribeModels { get; init; }
        public IReadOnlyList<string>? RecognitionLanguages { get; init; }
        public IReadOnlyList<string>? SenseVoiceLanguages { get; init; }
        public bool? SupportsWordTimestamps { get; init; }
        public bool? SupportsZhVariant { get; init; }
        // Translation support; optional keys.
        public bool? SupportsTranslateJob { get; init; }
        public IReadOnlyList<string>? TranslationEngines { get; init; }
        public bool? Hymt2Ready { get; init; }
        public IReadOnlyList<string>? Hymt2Languages { get; init; }

        /// <summary>
        /// Both conditions must hold, and `ContractVersion` itself is not consulted. App
        /// "BreezeWhisper" with versions [1, 2] is compatible. Versions [2] or a missing list gives
        /// false, as does any other App string, including a differently cased one.
        /// </summary>
        public bool IsCompatible =>
            App == AppId &&
            (SupportedContractVersions?.Contains(Version) ?? false);
    }

    // MARK: - Error codes

    public static class ErrorCodes
    {
        /// <summary>
        /// These values are compared against `ErrorCode` in `JobSnapshot` and `TranslateResponse`.
        /// `Cancelled` shares its spelling with the terminal status string.
        /// </summary>
        public const string UnsupportedContractVersion = "unsupportedContractVersion";
        public const string BadRequest = "badRequest";
        public const string AudioUnreadable = "audioUnreadable";
        public const string ProRequired = "proRequired";
        public const string ModelUnavailable = "modelUnavailable";
        public const string EngineFailed = "engineFailed";
        public const string Cancelled = "cancelled";
        public const string NotFound = "notFound";
        public const string Internal = "internal";
        public const string Busy = "busy";
        public const string Interrupted = "interrupted";
    }
}
