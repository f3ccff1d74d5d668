/*
 * Provides view-model state for a subtitle editor grid. PreviewChoice is a labelled value that
 * calls its owner's callback when it becomes selected. ColumnLayout copies a SubtitleColumnWidths
 * into observable width properties and derives the per-button action slot width.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvilia.Core.Subtitles;
using System;

namespace Galvilia.App.ViewModels;

public sealed partial class PreviewChoice : ObservableObject
{
	private readonly Action<PreviewChoice> picked;

	[ObservableProperty]
	private bool isSelected;

	public PreviewChoice(double value, string label, Action<PreviewChoice> picked)
	{
		this.picked = picked;
		Value = value;
		Label = label;
	}

	public double Value { get; }

	public string Label { get; }

	partial void OnIsSelectedChanged(bool value)
	{
		// Only a change to true calls back, so the owner can clear other choices without
		// triggering callbacks.
		if (value) picked(this);
	}
}

public sealed partial class ColumnLayout : ObservableObject
{
	public double Number => SubtitleCueColumns.Number;

	[ObservableProperty]
	private double time;

	[ObservableProperty]
	private double charCount;

	[ObservableProperty]
	private double cps;

	[ObservableProperty]
	private double actionInner;

	[ObservableProperty]
	private double actionSlot = SubtitleCueColumns.ActionButton;

	[ObservableProperty]
	private bool showsMeta = true;

	public void Apply(SubtitleColumnWidths w)
	{
		Time = w.Time;
		CharCount = w.CharCount;
		Cps = w.CharsPerSecond;
		ActionInner = w.Action - 10;
		// For w.Action 100, ActionInner is 90, which is split evenly across ActionButtons and
		// floored, but never set below ActionButton.
		ActionSlot = Math.Max(SubtitleCueColumns.ActionButton, Math.Floor(ActionInner / SubtitleCueColumns.ActionButtons));
		ShowsMeta = w.ShowsMetaColumns;
	}
}
