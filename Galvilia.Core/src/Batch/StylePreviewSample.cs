/*
 * Holds one style preview's outcome: orientation, source, PNG bytes or failure reason, and frame
 * details.
 */
using Microsoft.Win32;

namespace Galvilia.Core.Batch;

public sealed record StylePreviewSample(
    VideoOrientation Orientation,
    string SourceName,
    byte[] Png,
    string? FailureReason,
    bool TextIsSample,
    string TextNote,
    double TimeSeconds,
    int Width,
    int Height);
