/*
 * Lists every stored copy of one backed-up file in a grid and lets the user restore the selected
 * copy to the file's original location, save it somewhere else, or show it in the file explorer.
 * The constructor resolves the original path once. When the window loads, the version list is read
 * on a worker thread and fills the grid. Restore and Save As both wrap the chosen FileVersion as a
 * BackupEntry and pass it to Restorer in a one-item request. UpdateButtons alone decides which
 * actions are enabled, and the context menu copies its result.
 */
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;
using SelvaFen.Core.Restore;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelvaFen.App;

/// <summary>
/// All the stored copies of a single file, newest change first. The original
/// (from newest), then the copies made while later changes were overwritten.
/// </summary>
public partial class FileVersionsWindow
{
    private readonly BackupTask _task;
    private readonly BackupBrowser _browser;
    private readonly BackupEntry _entry;
    /// <summary>
    /// Called again before each restore or save; when it returns true, CanStart warns the user and
    /// refuses.
    /// </summary>
    private readonly Func<bool> _isBusy;
    /// <summary>
    /// Null when OriginalPath finds no location for the file; in that case Restore in place stays
    /// disabled and only Save As is offered.
    /// </summary>
    private readonly string? _original;
    /// <summary>
    /// True while RestoreAsync runs, so UpdateButtons disables Restore and Save As and a second
    /// restore cannot start mid-run.
    /// </summary>
    private bool _working;

    public FileVersionsWindow(BackupTask task, BackupBrowser browser, BackupEntry entry, Func<bool> isBusy)
    {
        InitializeComponent();
        WindowLayout.RememberSize(this, "file-versions");
        _task = task;
        _browser = browser;
        _entry = entry;
        _isBusy = isBusy;
        // Resolved once and reused for the header text, the Restore button state, the replace
        // prompt and the Save As starting folder.
        _original = BackupBrowser.OriginalPath(task, entry.RelativePath);

        Title = string.Format(Strings.Restore_VersionsTitle, entry.Name);
        NameText.Text = entry.RelativePath;
        OriginalText.Text = _original is null
            ? Strings.Restore_NoOriginalHere
            : string.Format(Strings.Restore_OriginalAt, _original);

        // The list is only read after the window is shown; until then UpdateButtons sees no
        // selection, so every action starts disabled.
        Loaded += async (_, _) => await LoadAsync();
        UpdateButtons();
    }

    // ---- List -------------------------------------------------------

    private async Task LoadAsync()
    {
        try
        {
            // VersionsOf runs off the UI thread, and the code after the await touches grid
            // controls again.
            var versions = await Task.Run(() => _browser.VersionsOf(_entry.RelativePath));
            VersionGrid.ItemsSource = versions.Select(v => new VersionRow(v)).ToList();
            // Preselects the copy the window was opened for by comparing physical paths
            // case-insensitively; if none matches, FirstOrDefault yields null and nothing is
            // selected.
            VersionGrid.SelectedItem = ((List<VersionRow>)VersionGrid.ItemsSource)
                .FirstOrDefault(r => r.Version.PhysicalPath.Equals(_entry.PhysicalPath, StringComparison.OrdinalIgnoreCase));

            // An empty result still leaves the grid bound to an empty list; the message only adds
            // an explanation.
            if (versions.Count == 0)
            {
                EmptyText.Text = Strings.Restore_NoVersions;
                EmptyText.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            EmptyText.Text = string.Format(Strings.Restore_ErrList, ex.Message);
            EmptyText.Visibility = Visibility.Visible;
        }

        // Runs on both the success and error paths, so the buttons reflect whatever row ended up
        // preselected.
        UpdateButtons();
    }

    public sealed class VersionRow
    {
        public VersionRow(FileVersion version) => Version = version;
        public FileVersion Version { get; }

        /// <summary>
        /// A version with no ReplacedAt is the current copy; the others are labelled by the point
        /// at which they were replaced.
        /// </summary>
        public string Label => Version.ReplacedAt is null
            ? Strings.Restore_VersionCurrent
            : RestoreWindow.PointLabel(Version.ReplacedAt);

        public string SizeText => Format.Bytes(Version.Length);
        public string ModifiedText => Format.LocalTime(Version.LastWriteUtc);

        // Sorted on these so the newest change comes first whichever way the
        // user has the column ordered.
        public DateTime When => Version.ReplacedAt?.StampLocal ?? DateTime.MaxValue;
        public long Length => Version.Length;
        public DateTime Modified => Version.LastWriteUtc;

        /// <summary>
        /// Anything that renders the row as plain text shows the same label as the grid.
        /// </summary>
        public override string ToString() => Label;
    }

    private void VersionGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    /// <summary>
    /// Null when nothing is selected, so every action checks it before acting.
    /// </summary>
    private FileVersion? Selected => (VersionGrid.SelectedItem as VersionRow)?.Version;

    // Select the copy that was right-clicked - a version is exactly what the
    // user is right-clicking, and Restore/Save As then act on it.
    private void VersionGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Walks up from the clicked element until it reaches a DataGridRow or runs out of parents.
        // It uses the visual parent for visuals and the logical parent for content elements such
        // as text runs, which have no visual parent.
        var source = e.OriginalSource as DependencyObject;
        while (source is not null and not DataGridRow)
        {
            source = source is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }

        // A right-click on a header or on empty grid space reaches no row, and marking the event
        // handled suppresses the menu.
        if (source is not DataGridRow { Item: VersionRow row } gridRow)
        {
            e.Handled = true;
            return;
        }
        VersionGrid.SelectedItem = row;
        gridRow.Focus();
        UpdateButtons();

        // The menu reads the buttons rather than repeating their rules, so
        // the two can never disagree about when a version can be restored.
        MenuRestore.IsEnabled = RestoreButton.IsEnabled;
        MenuSaveAs.IsEnabled = SaveButton.IsEnabled;
        MenuShow.IsEnabled = ShowButton.IsEnabled;
    }

    // ---- Actions ----------------------------------------------------

    private void UpdateButtons()
    {
        // During a restore only Show stays enabled, because it only opens the explorer and does
        // not write anything.
        bool hasSelection = Selected is not null && !_working;
        RestoreButton.IsEnabled = hasSelection && _original is not null;
        RestoreButton.ToolTip = _original is null ? Strings.Restore_NoOriginalHere : null;
        // WPF hides tooltips on disabled controls by default, so this is needed for the reason
        // text to appear.
        ToolTipService.SetShowOnDisabled(RestoreButton, true);
        SaveButton.IsEnabled = hasSelection;
        ShowButton.IsEnabled = Selected is not null;
    }

    private async void RestoreInPlace_Click(object sender, RoutedEventArgs e)
    {
        var version = Selected;
        // CanStart is checked last, so its busy warning appears only when there is something to
        // restore.
        if (version is null || _original is null || !CanStart()) return;

        // The prompt wording depends on whether a file currently sits at the original path; the
        // dialog defaults to No.
        var verb = File.Exists(_original) ? Strings.Restore_VersionReplaceConfirm : Strings.Restore_VersionRestoreConfirm;
        if (MessageDialog.Show(this, string.Format(verb, _original),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The entry keeps the backed-up name and relative path, and targetPath is only used in the
        // result messages.
        await RestoreAsync(EntryFor(version, _entry.Name, _entry.RelativePath), targetFolder: null, targetPath: _original);
    }

    private async void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        var version = Selected;
        if (version is null || !CanStart()) return;

        var dialog = new SaveFileDialog
        {
            FileName = _entry.Name,
            Title = Strings.Restore_VersionSaveAs.TrimEnd('…')
        };
        // The dialog only starts in the original folder if that folder still exists.
        if (_original is not null && Path.GetDirectoryName(_original) is { } originalFolder && Directory.Exists(originalFolder))
        {
            dialog.InitialDirectory = originalFolder;
        }
        if (dialog.ShowDialog(this) != true) return;

        // The chosen file name serves as both the name and the relative path of the entry that is
        // restored into the chosen folder.
        var chosen = Path.GetFileName(dialog.FileName);
        await RestoreAsync(EntryFor(version, chosen, chosen), Path.GetDirectoryName(dialog.FileName), dialog.FileName);
    }

    private bool CanStart()
    {
        if (_isBusy())
        {
            MessageDialog.Show(this, Strings.Restore_BusyBackup, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    // Restorer runs a BackupEntry, and a version is nothing more than one - so
    // the Restorer is used unchanged. The size and dates are the copy's own so
    // the restored file matches it rather than being stamped with the original's.
    internal static BackupEntry EntryFor(FileVersion version, string name, string relative)
        => new(name, relative, false, version.Length, version.LastWriteUtc, version.CreationUtc,
            version.PhysicalPath, version.ReplacedAt?.VersionFolder);

    private async Task RestoreAsync(BackupEntry entry, string? targetFolder, string? targetPath)
    {
        // _working is set before UpdateButtons, so the buttons are disabled for the whole await.
        _working = true;
        UpdateButtons();
        Cursor = Cursors.Wait;
        RestoreResult? result = null;
        string? fault = null;
        try
        {
            var request = new RestoreRequest
            {
                Task = _task,
                Point = RestorePoint.Latest,
                Items = new[] { entry },
                TargetFolder = targetFolder,
                // Both callers had the user confirm the replace: the replace prompt, or the save dialog's own.
                Existing = ExistingFilePolicy.Replace
            };
            result = await Restorer.RunAsync(_browser, request);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            fault = ex.Message;
        }
        finally
        {
            // The finally block re-enables the actions even when Restorer throws an exception that
            // is not caught here.
            Cursor = null;
            _working = false;
            UpdateButtons();
        }

        // Success means exactly one item was restored. Otherwise the message uses the first
        // reported failure, then the caught exception's message, and finally an empty string, for
        // example when the result has zero restored items and no failures.
        if (result is { Restored: 1 })
        {
            MessageDialog.Show(this,
                string.Format(Strings.Restore_VersionDone, targetPath),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var failure = result?.Failed.FirstOrDefault();
        var problem = failure is not null ? RestoreWindow.ErrorText(failure.Code, failure.Detail) : (fault ?? "");
        MessageDialog.Show(this,
            string.Format(Strings.Restore_VersionFailed, targetPath, problem),
            Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Show_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } version)
        {
            // Opens the stored copy itself, not the original location.
            RestoreWindow.ShowInExplorer(version.PhysicalPath);
        }
    }
}
