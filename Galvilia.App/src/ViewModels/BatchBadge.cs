using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.App.ViewModels;

/// <summary>
/// One queue row's color-coded status tag. <paramref name="Text"/> is the label itself;
/// <paramref name="Tone"/> is a semantic name the view maps onto a theme brush.
/// </summary>
public sealed record BatchBadge(string Text, string Detail, string Tone);
