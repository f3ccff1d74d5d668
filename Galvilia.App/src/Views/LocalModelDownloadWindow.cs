/*
 * Shows a modal dialog that downloads any missing local models before a caller goes on, and a
 * reusable panel that downloads, cancels or deletes models one at a time. Both views read all
 * model state from the shared LocalModelStore and repaint when it, the language or the theme
 * changes; store events are queued onto the UI thread first. EnsureReady returns true only if the
 * dialog closed with success and every requested model still reports ready. The manage list
 * subscribes on Loaded and unsubscribes on Unloaded, so re-adding it to a visual tree doesn't
 * double its handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.Core.Localization;
using Galvilia.Core.LocalAI;

namespace Galvilia.App.Views;

public partial class LocalModelDownloadWindow : Window
{
	private readonly IReadOnlyList<LocalModelId> models;
	private readonly Func<string> purpose;
	private readonly Func<string> readyTitle;
	private readonly List<LocalModelRowView> rows = [];
	/// <summary>
	/// running blocks a second StartAsync while downloads run in sequence; closed stops Refresh and
	/// the download loop from touching the window once it has closed.
	/// </summary>
	private bool running, closed;

	private LocalModelDownloadWindow(IReadOnlyList<LocalModelId> models, Func<string> purpose, Func<string>? readyTitle, Window? owner) {
		InitializeComponent();
		this.models = models;
		this.purpose = purpose;
		this.readyTitle = readyTitle ?? (() => Loc.L("下载并开始"));
		// An owner that isn't loaded yet isn't used, and the dialog centres on screen instead.
		if (owner is { IsLoaded: true }) Owner = owner;
		else WindowStartupLocation = WindowStartupLocation.CenterScreen;
		ThemeService.Attach(this);
		foreach (var id in models) {
			var row = new LocalModelRowView(id);
			rows.Add(row);
			Rows.Children.Add(row);
		}
		LocalModelStore.Shared.Changed += OnStoreChanged;
		LanguageService.Changed += Refresh;
		ThemeService.Changed += Refresh;
		// The store and services outlive this window, so without unsubscribing they would keep it
		// alive and keep calling Refresh after close.
		Closed += (_, _) => {
			closed = true;
			LocalModelStore.Shared.Changed -= OnStoreChanged;
			LanguageService.Changed -= Refresh;
			ThemeService.Changed -= Refresh;
		};
		Loaded += (_, _) => {
			// If one of these models is already downloading when the dialog appears, StartAsync
			// runs at once, so the cancel button shows and the dialog can close itself when all
			// models are ready.
			if (models.Any(LocalModelStore.Shared.IsDownloading)) _ = StartAsync();
		};
		Refresh();
	}

	/// Blocks until every model is ready or the user gives up.
	public static bool EnsureReady(Window? owner, IReadOnlyList<LocalModelId> models, Func<string> purpose, Func<string>? readyTitle = null) {
		// When everything is already ready, no window is shown.
		if (models.All(LocalModelStore.Shared.IsReady)) return true;
		AppLog.Write("models", "download window: " + string.Join(", ", models.Select(LocalModels.Key)));
		var success = new LocalModelDownloadWindow(models, purpose, readyTitle, owner).ShowDialog() == true;
		AppLog.Write("models", $"download window closed: ready={success}");
		// Readiness is checked again after ShowDialog returns, since the store may have changed
		// after DialogResult was set.
		return success && models.All(LocalModelStore.Shared.IsReady);
	}

	private void OnStoreChanged(LocalModelId id) {
		// Only events for this dialog's models cause a repaint.
		if (models.Contains(id)) Dispatcher.BeginInvoke(Refresh);
	}

	private void Refresh() {
		if (closed) return;
		PurposeText.Text = purpose();
		foreach (var row in rows) row.Refresh();
		var downloading = models.Any(LocalModelStore.Shared.IsDownloading);
		// Only the first failed model's error is shown.
		var failure = models.Select(LocalModelStore.Shared.GetStatus).FirstOrDefault(s => s.State == LocalModelStore.State.Failed).Error;
		FailureText.Text = failure ?? "";
		// The error stays hidden while any download is active, such as during a retry.
		FailureText.Visibility = failure is not null && !downloading ? Visibility.Visible : Visibility.Collapsed;
		// While work is in progress only the cancel-download button shows, so neither a second
		// start nor closing the dialog can be clicked.
		CancelDownloadButton.Visibility = downloading || running ? Visibility.Visible : Visibility.Collapsed;
		CancelButton.Visibility = downloading || running ? Visibility.Collapsed : Visibility.Visible;
		PrimaryButton.Visibility = downloading || running ? Visibility.Collapsed : Visibility.Visible;
		var missing = models.Where(id => !LocalModelStore.Shared.IsReady(id)).ToList();
		// After a failure the label reads retry, with nothing missing it reads start, and
		// otherwise it is readyTitle plus the remaining bytes summed over all missing models, so
		// two missing models show their combined size.
		PrimaryButton.Content = failure is not null
			? Loc.L("重试")
			: missing.Count == 0 ? Loc.L("开始")
			: Loc.Lf("{0}（{1}）", readyTitle(), LocalModels.FormatBytes(missing.Sum(LocalModels.RemainingBytes)));
	}

	private async void OnPrimary(object sender, RoutedEventArgs e) => await StartAsync();

	private async Task StartAsync() {
		if (running) return;
		running = true;
		// Old errors are cleared so the failure text hides during a retry.
		foreach (var id in models) LocalModelStore.Shared.ClearError(id);
		Refresh();
		try {
			var missing = models.Where(id => !LocalModelStore.Shared.IsReady(id)).ToList();
			foreach (var id in missing) {
				// Models download one at a time; a false result or a closed window ends the loop
				// and leaves the dialog open to show the error and offer retry.
				if (!await LocalModelStore.Shared.DownloadAsync(id) || closed) return;
			}
			// Setting DialogResult closes the dialog and makes ShowDialog return true; it is
			// skipped once the window is closed, where setting it would throw.
			if (!closed && models.All(LocalModelStore.Shared.IsReady)) DialogResult = true;
		}
		finally {
			// Runs on early return or exception too, so the normal buttons come back.
			running = false;
			Refresh();
		}
	}

	private void OnCancelDownload(object sender, RoutedEventArgs e) {
		AppLog.Write("models", "download cancelled from window");
		// Cancels each model in the set, not only the one currently downloading.
		foreach (var id in models) LocalModelStore.Shared.CancelDownload(id);
	}

	/// <summary>
	/// Closes the dialog, and EnsureReady then returns false.
	/// </summary>
	private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// One row per model with a Download / Cancel / Delete per model, and optionally the folder they sit in and how much disk
/// they hold in total.
///
/// Each row is built in code and purely event driven; buttons are told apart by AutomationId.
public sealed class LocalModelManageList : StackPanel
{
	private bool attached;
	/// <summary>
	/// Each row is kept with its three buttons so Refresh can set labels and visibility without
	/// walking the visual tree.
	/// </summary>
	private readonly List<(LocalModelRowView Row, Button Download, Button Cancel, Button Delete)> rows = [];
	private readonly TextBlock total = new() { FontSize = Theme.FS_115, VerticalAlignment = VerticalAlignment.Center };

	public LocalModelManageList(IEnumerable<LocalModelId> models, bool showTotal) {
		foreach (var id in models) {
			var row = new LocalModelRowView(id) { ShowsDiskUsage = true };
			// The AutomationId joins an action prefix with the model key, which keeps each
			// button's id unique per model.
			var download = MakeButton("ModelDownload_" + LocalModels.Key(id));
			var cancel = MakeButton("ModelCancel_" + LocalModels.Key(id));
			var delete = MakeButton("ModelDelete_" + LocalModels.Key(id));
			// The download task isn't awaited; progress and results come back through store
			// Changed events.
			download.Click += (_, _) => _ = LocalModelStore.Shared.DownloadAsync(id);
			cancel.Click += (_, _) => LocalModelStore.Shared.CancelDownload(id);
			delete.Click += (_, _) => _ = DeleteAsync(id);
			row.Actions.Children.Add(download);
			row.Actions.Children.Add(cancel);
			row.Actions.Children.Add(delete);
			rows.Add((row, download, cancel, delete));
			Children.Add(row);
		}
		if (showTotal) {
			var footer = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
			var reveal = MakeButton("ModelRevealFolder");
			reveal.Click += (_, _) => RevealFolder();
			DockPanel.SetDock(reveal, Dock.Right);
			footer.Children.Add(reveal);
			footer.Children.Add(total);
			reveal.Tag = "reveal";
			Children.Add(footer);
		}
		Loaded += (_, _) => Attach();
		Unloaded += (_, _) => Detach();
		Refresh();
	}

	private static Button MakeButton(string automationId) {
		var button = new Button { Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0), FontSize = 12 };
		System.Windows.Automation.AutomationProperties.SetAutomationId(button, automationId);
		return button;
	}

	private void Attach() {
		// Loaded can fire more than once, and the flag keeps to one subscription per load.
		if (attached) return;
		attached = true;
		LocalModelStore.Shared.Changed += OnChanged;
		LanguageService.Changed += Refresh;
		ThemeService.Changed += Refresh;
		Refresh();
	}

	private void Detach() {
		if (!attached) return;
		attached = false;
		LocalModelStore.Shared.Changed -= OnChanged;
		LanguageService.Changed -= Refresh;
		ThemeService.Changed -= Refresh;
	}

	private void OnChanged(LocalModelId id) => Dispatcher.BeginInvoke(Refresh);

	public void Refresh() {
		foreach (var (row, download, cancel, delete) in rows) {
			row.Refresh();
			var status = LocalModelStore.Shared.GetStatus(row.Model);
			var onDisk = LocalModels.BytesOnDisk(row.Model) > 0;
			// The label offers to continue when the last try failed or a partial download is left
			// on disk.
			download.Content = status.State == LocalModelStore.State.Failed || (onDisk && status.State == LocalModelStore.State.NotDownloaded)
				? Loc.L("继续下载")
				: Loc.L("下载");
			cancel.Content = Loc.L("取消");
			delete.Content = Loc.L("删除");
			// Download shows only for a not-downloaded or failed model that has no unavailable
			// reason.
			download.Visibility = status.State is LocalModelStore.State.NotDownloaded or LocalModelStore.State.Failed
				&& LocalModels.UnavailableReason(row.Model) is null
				? Visibility.Visible : Visibility.Collapsed;
			cancel.Visibility = status.State == LocalModelStore.State.Downloading ? Visibility.Visible : Visibility.Collapsed;
			// Delete is hidden during a download and otherwise shows whenever any bytes are on
			// disk, partial ones included.
			delete.Visibility = status.State != LocalModelStore.State.Downloading && onDisk ? Visibility.Visible : Visibility.Collapsed;
			// A failed row shows its error as a tooltip; in every other case the tooltip is
			// removed.
			if (status.State == LocalModelStore.State.Failed && status.Error is { } error) row.ToolTip = error;
			else row.ClearValue(FrameworkElement.ToolTipProperty);
		}
		total.Foreground = ThemeService.Brush("TextTertiary");
		total.Text = Loc.Lf("共占用 {0}", LocalModels.FormatBytes(rows.Sum(r => LocalModels.BytesOnDisk(r.Row.Model))));
		// The footer's reveal button isn't kept in a field, so it is found through the DockPanel
		// to set its label.
		foreach (var dock in Children.OfType<DockPanel>())
			foreach (var button in dock.Children.OfType<Button>()) button.Content = Loc.L("在资源管理器中显示");
	}

	private async Task DeleteAsync(LocalModelId id) {
		if (!ThemedDialog.Confirm(Loc.Lf("删除「{0}」？删除后再用到时会重新下载。", LocalModels.DisplayName(id)), Loc.L("离线模型"))) return;
		try {
			// A false result means the model is in use and nothing was deleted.
			if (!await LocalModelStore.Shared.DeleteAsync(id))
				ThemedDialog.Warn(Loc.L("正在用这个模型翻译或生成字幕，等它结束后再删除。"), Loc.L("离线模型"));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			ThemedDialog.Warn(Loc.L("没能删除模型文件：") + ex.Message, Loc.L("离线模型"));
		}
		// Repaints after every outcome, including a failed delete.
		Refresh();
	}

	private static void RevealFolder() {
		try {
			// The folder is created first so Explorer can open it before any download; any failure
			// is only logged.
			System.IO.Directory.CreateDirectory(LocalModels.Root);
			System.Diagnostics.Process.Start("explorer.exe", "\"" + LocalModels.Root + "\"");
		}
		catch (Exception ex) {
			AppLog.Write("models", "reveal folder failed: " + ex.Message);
		}
	}
}
