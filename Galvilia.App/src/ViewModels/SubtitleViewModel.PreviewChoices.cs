/*
 * Builds the rotation and speed entries for the preview menus, and keeps the translation endpoints
 * with the BreezeWhisper client swapped in.
 */
using System.IO;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Localization;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using CommunityToolkit.Mvvm.Input;

namespace Galvilia.App.ViewModels;

public partial class SubtitleViewModel : LocalizedObservable
{
    /// <summary>
    /// A `with` copy of the defaults in which only the BreezeWhisper factory changes.
    /// </summary>
    private static readonly TranslationEndpoints Endpoints =
        TranslationEndpoints.Default with { BreezeWhisper = BreezeWhisperService.CreateClient };

    /// <summary>
    /// For example, r = 90 gives the label "90°". When picked, the choice passes RotationChoices
    /// and a setter to PickPreviewChoice, which sets PreviewRotation to 90.
    /// </summary>
    private PreviewChoice RotationChoice(int r) => new PreviewChoice(r, $"{r}°", c => PickPreviewChoice(RotationChoices, c, () => PreviewRotation = (int)c.Value));
    /// <summary>
    /// Same pattern as RotationChoice, but the label comes from PreviewTransform.SpeedLabel and the
    /// setter writes PreviewSpeed.
    /// </summary>
    private PreviewChoice SpeedChoice(double v) => new PreviewChoice(v, PreviewTransform.SpeedLabel(v), c => PickPreviewChoice(SpeedChoices, c, () => PreviewSpeed = c.Value));
}
