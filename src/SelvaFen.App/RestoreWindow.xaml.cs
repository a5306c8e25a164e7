/*
 * Lets the user browse a backup task's stored files and restore the chosen ones, either to their
 * original locations or to another folder. Picking a destination unlocks it with BitLocker when
 * configured, builds a BackupBrowser and loads its restore points. Selecting a point, or moving
 * between folders, reloads the entry list in the background. Restoring runs in two cancellable
 * phases, planning and then executing, with a confirmation dialog between them. Shared fields hold
 * the current browser, folder and point, while a version counter and browser identity checks
 * discard results from loads that have gone stale.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SelvaFen.App.Resources;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Restore;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace SelvaFen.App;

/// <summary>
/// Basit bir dosya gezginiyle yedekten geri alma. Gezinti ve geri alma arka planda yapılır.
/// Yedek çalışırken geri alma başlatılmaz; bu MainWindow'un _isBusy kapısıyla denetlenir (FileVersionsWindow ile aynı).
/// </summary>
public partial class RestoreWindow : Window
{
    /// <summary>
    /// Backup task whose destinations, id, BitLocker settings and source mapping drive every part
    /// of the window.
    /// </summary>
    private readonly BackupTask _task;
    /// <summary>
    /// Backup-running gate, checked before planning and again after confirmation; true blocks the
    /// restore.
    /// </summary>
    private readonly Func<bool> _isBusy;
    /// <summary>
    /// Browser for the selected destination, replaced and disposed on each destination change;
    /// async continuations compare against it to drop results for a destination no longer shown.
    /// </summary>
    private BackupBrowser? _browser;
    /// <summary>
    /// Incremented by each LoadList call; a result is shown only if its captured version still
    /// matches, so if loads 3 and 4 overlap, load 3's late result is dropped.
    /// </summary>
    private int _listVersion;
    /// <summary>
    /// Restore point used for listing and restoring; stays Latest until PointBox reports a
    /// selection.
    /// </summary>
    private RestorePoint _point = RestorePoint.Latest;
    /// <summary>
    /// Current folder inside the backup, backslash-separated and relative; an empty string means
    /// the top level.
    /// </summary>
    private string _path = "";

    /// <summary>
    /// Non-null exactly while a plan or execute phase runs; Restoring is derived from it, and Stop
    /// and Closing cancel through it.
    /// </summary>
    private CancellationTokenSource? _restoreCancel;
    /// <summary>
    /// Set when the user closes mid-restore; Restore_Click closes the window once the running phase
    /// has ended.
    /// </summary>
    private bool _closeWhenDone;

    /// <summary>
    /// Remembers the drives this window unlocked so they can be locked again when it closes.
    /// </summary>
    private readonly BitLockerDrives _bitLocker = new();
    /// <summary>
    /// Optional lookup from a rotation record key to the last backup time; when null, every other
    /// rotation disk is reported as never backed up.
    /// </summary>
    private readonly Func<string, DateTime?>? _lastBackup;

    /// <summary>Yanına kaydedilecek bu kadar dosya varsa uyarı belirginleşir.</summary>
    private const int ManyDuplicates = 20;

    /// <summary>Özetlerde en çok bu kadar yol listelenir; geri kalanı özetle geçilir.</summary>
    private const int ListedPaths = 10;

    /// <summary>
    /// Builds the destination choices; all browsing starts only once Loaded selects the first
    /// destination.
    /// </summary>
    public RestoreWindow(BackupTask task, Func<bool> isBusy, Func<string, DateTime?>? lastBackup = null)
    {
        InitializeComponent();
        WindowLayout.RememberSize(this, "restore");

        _task = task;
        _isBusy = isBusy;
        _lastBackup = lastBackup;
        Title = string.Format(Strings.Restore_Title, task.Name);

        // The main destination comes first; entries after the first in Destinations are numbered
        // from 2 before blank paths are dropped, so for [A, "", C] the C entry is labelled 3.
        var destinations = new List<DestinationItem> { new(task.Destination, string.Format(Strings.Restore_MainDestination, task.Destination)) };
        destinations.AddRange(task.Destinations.Skip(1).Select((d, i) => (d.Path, Number: i + 2))
            .Where(x => !string.IsNullOrWhiteSpace(x.Path))
            .Select(x => new DestinationItem(x.Path, string.Format(Strings.Restore_OtherDestination, x.Number, x.Path))));
        // The destination chooser is shown only when there is more than one destination to choose
        // from.
        DestinationPanel.Visibility = destinations.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        DestinationBox.ItemsSource = destinations;
        // Açılışta ilk hedef seçilir; hedef her değiştiğinde yedek yeniden denetlenir.
        Loaded += (_, _) => DestinationBox.SelectedIndex = 0;
        Closing += Window_Closing;

        // Kapanınca tarayıcı bırakılır ve geri alma için açılan diskler yeniden kilitlenir.
        Closed += (_, _) =>
        {
            _browser?.Dispose();
            LockBitLockerDisks();
        };

        // Nothing is selected yet, so this disables Restore and Versions and shows the selection
        // hint.
        UpdateButtons();
    }

    /// <summary>
    /// True while a plan or execute phase is running; many handlers check it to block navigation
    /// and menus.
    /// </summary>
    private bool Restoring => _restoreCancel != null;

    /// <summary>Geri alma için açılmış disklerin kilidi.</summary>
    private void LockBitLockerDisks()
    {
        // Nothing was unlocked, so there is nothing to lock and no warning to show.
        if (_bitLocker.Unlocked.Count == 0) return;
        // Drives whose lock attempt reports an error are still open; they are listed in a warning
        // tied to Owner, because this window is closing.
        var busy = _bitLocker.LockAll().Where(x => x.Error != null).Select(x => x!.Drive).ToList();
        if (busy.Count > 0)
            MessageDialog.Show(Owner, string.Format(Strings.Restore_BitLockerStillOpen, string.Join(", ", busy)),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Async void handler; it clears all per-destination state first so nothing from the previous
    /// destination stays visible while the new one loads.
    /// </summary>
    private async void Destination_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (DestinationBox.SelectedItem is not DestinationItem destination) return;
        _browser?.Dispose();
        _browser = null;
        RotationNote.Visibility = Visibility.Collapsed;
        PointBox.ItemsSource = null;
        EntryGrid.ItemsSource = null;
        _path = "";

        // BitLocker ile korunan hedef önce açılır.
        var settings = _task.BitLockerFor(destination.Path);
        if (settings.Enabled)
        {
            ShowEmpty(Strings.Restore_Loading);
            // Unlocking runs off the UI thread; after the await the selection is compared again,
            // because the user may have switched destinations in the meantime.
            var opening = await Task.Run(() => _bitLocker.Open(destination.Path, settings));
            if (DestinationBox.SelectedItem != destination) return;
            // Only a result that is present and marked unusable stops here; a null result carries
            // on to open the browser.
            if (opening is { Usable: false })
            {
                ShowEmpty(string.Format(Strings.Restore_ErrOpen, destination.Path,
                    Format.EventMessage(opening.Code, opening.Detail)));
                return;
            }
        }

        // Not awaited, so the note loads alongside the points; it does its own check that the
        // selection is still current.
        ShowRotationNoteAsync(destination);

        BackupBrowser browser;
        // Creating the browser can fail on access, I/O or decryption; those errors are shown in
        // the empty-list text instead of being thrown.
        try { browser = BackupBrowser.For(_task, destination.Path); }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or CryptographicException)
        {
            ShowEmpty(string.Format(Strings.Restore_ErrOpen, destination.Path, ex.Message));
            return;
        }

        _browser = browser;
        ShowEmpty(Strings.Restore_Loading);
        bool existsNow;
        List<RestorePoint> points;
        try
        {
            (existsNow, points) = await Task.Run(() => (browser.BackupExists(), browser.Points()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // The error is shown only if this browser is still current, so it cannot overwrite a
            // newer destination's view.
            if (browser == _browser) ShowEmpty(string.Format(Strings.Restore_ErrOpen, destination.Path, ex.Message));
            return;
        }
        if (browser != _browser) return; // beklerken başka bir hedef seçildi

        // With no backup the point list stays empty, so no folder listing is ever triggered.
        if (!existsNow)
        {
            ShowEmpty(string.Format(Strings.Restore_NoBackup, destination.Path));
            UpdateButtons();
            return;
        }

        // Setting index 0 raises Point_Changed, which sets _point and loads the top-level list.
        PointBox.ItemsSource = points.Select(p => new PointItem(p, PointLabel(p))).ToList();
        PointBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Dönüşümlü hedefte hangi diskin bağlı olduğunu ve diğer disklere en son ne zaman yedek alındığını gösterir.
    /// </summary>
    private async Task ShowRotationNoteAsync(DestinationItem destination)
    {
        // The rotation configuration is matched by path without regard to case; a destination
        // without rotation gets no note.
        var config = _task.Destinations.FirstOrDefault(d => d.Path.Equals(destination.Path, StringComparison.OrdinalIgnoreCase));
        if (config is not { Rotation: true }) return;

        DiskFile? file = null;
        try
        {
            // A failed read of the disk marker is swallowed and leaves file null, which leads to
            // the "unknown disk" text.
            file = await Task.Run(() => RotationDisks.Read(destination.Path).File);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        if (DestinationBox.SelectedItem != destination) return; // beklerken başka bir hedef seçildi

        // A disk is treated as connected only when the marker belongs to this task's id; otherwise
        // every configured disk is listed among the others.
        var connected = file is { TaskId: var taskId } && taskId == _task.Id ? config.DiskWithId(file.DiskId) : null;
        var others = config.Disks.Where(d => connected is null || d.Id != connected.Id)
            .Select(disk =>
            {
                // Okunamayan kayıt hiç yedek alınmamış gibi gösterilir; not yine de çıkar.
                DateTime? last = null;
                try { last = _lastBackup?.Invoke(RotationDisks.RecordKey(destination.Path, disk.Id)); }
                catch (SqliteException) { }
                // Each other disk gets either its last backup time in local form or a "never"
                // line.
                return last is { } l
                    ? string.Format(Strings.Restore_RotationLast, disk.Name, Format.LocalTime(l))
                    : string.Format(Strings.Restore_RotationNever, disk.Name);
            })
            .ToList();

        var text = connected != null
            ? string.Format(Strings.Restore_RotationConnected, connected.Name)
            : Strings.Restore_RotationUnknown;
        // Other disks are appended after the connected-disk sentence, joined with "; ".
        if (others.Count > 0) text += " " + string.Format(Strings.Restore_RotationOthers, string.Join("; ", others));

        RotationNote.Text = text;
        RotationNote.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Past points show their local time in the short "g" date-time pattern; a point without a
    /// stamp is labelled as the latest. Confirm reuses this label.
    /// </summary>
    internal static string PointLabel(RestorePoint point) => point.StampLocal is { } taken
        ? string.Format(Strings.Restore_PointBefore, taken.ToString("g"))
        : Strings.Restore_PointLatest;

    private void Point_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (PointBox.SelectedItem is not PointItem item) return;
        // The point is stored before LoadList runs, because LoadList reads _point when it starts.
        _point = item.Point;
        PointHint.Text = _point.IsLatest ? Strings.Restore_PointLatestHint : Strings.Restore_PointPastHint;
        LoadList();
    }

    private async void LoadList()
    {
        if (_browser is not { } browser) return;
        var version = ++_listVersion;
        var path = _path; // liste yüklenirken yol değişirse eski sonuç yenisinin üzerine yazılmasın diye sabitlenir
        // The point is pinned for the same reason as the path: a later change must not alter what
        // this load asks for.
        var point = _point;
        // Header texts are updated before the await, so they show the requested folder even while
        // it is still loading.
        UpdatePathTexts();

        List<BackupEntry> entries;
        try
        {
            entries = await Task.Run(() => browser.List(path, point));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // A failure is shown only for the newest load; a stale failure is ignored silently.
            if (version == _listVersion)
            {
                EntryGrid.ItemsSource = null;
                ShowEmpty(string.Format(Strings.Restore_ErrList, ex.Message));
            }
            return;
        }
        if (version != _listVersion) return;

        EntryGrid.ItemsSource = entries.Select(x => new EntryRow(x)).ToList();
        // An empty folder shows a message instead of a blank grid.
        if (entries.Count == 0) ShowEmpty(Strings.Restore_EmptyFolder);
        else EmptyText.Visibility = Visibility.Collapsed;
        UpdateButtons();
    }

    private void UpdatePathTexts()
    {
        PathText.Text = _path.Length == 0 ? Strings.Restore_TopFolder : _path;
        // The hint prefers the original location mapped from this folder, then a note that the
        // folder holds sources, and otherwise says there is no original location.
        OriginalText.Text = _path.Length == 0
            ? Strings.Restore_TopHint
            : BackupBrowser.OriginalPath(_task, _path) is { } original
                ? string.Format(Strings.Restore_OriginalAt, original)
                : BackupBrowser.HoldsSources(_task, _path)
                    ? Strings.Restore_HoldsSourcesHint
                    : Strings.Restore_NoOriginalHere;
        // Up and Top are disabled at the top level and during a restore.
        UpButton.IsEnabled = TopButton.IsEnabled = _path.Length > 0 && !Restoring;
    }

    private void ShowEmpty(string text)
    {
        EmptyText.Text = text;
        EmptyText.Visibility = Visibility.Visible;
    }

    private void Navigate(string path)
    {
        _path = path;
        LoadList();
    }

    private void Up_Click(object sender, RoutedEventArgs e) => GoUp();

    private void GoUp()
    {
        if (_path.Length == 0 || Restoring) return;
        // Drops the last path segment: "A\\B\\C" becomes "A\\B", and a single segment such as "A"
        // returns to the top level.
        var i = _path.LastIndexOf('\\');
        Navigate(i < 0 ? "" : _path[..i]);
    }

    private void Top_Click(object sender, RoutedEventArgs e) => Navigate("");

    /// <summary>
    /// Unwraps grid rows back into backup entries; the result is empty when nothing is selected.
    /// </summary>
    private List<BackupEntry> Selected() => EntryGrid.SelectedItems.Cast<EntryRow>().Select(r => r.Entry).ToList();

    private void OpenEntry(BackupEntry entry)
    {
        // Folders are entered, and files open their version history.
        if (entry.IsDirectory) Navigate(entry.RelativePath);
        else ShowVersions(entry);
    }

    private void EntryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left double-click counts, and never during a restore.
        if (e.ChangedButton != MouseButton.Left || Restoring) return;
        // FindRow makes sure the click landed on a row, not on a header or empty space.
        if (FindRow(e.OriginalSource) is DataGridRow { Item: EntryRow row }) OpenEntry(row.Entry);
    }

    private void EntryGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Restoring) return;
        // Enter opens only when exactly one row is selected; marking the key handled stops the
        // grid's own Enter and Backspace behaviour.
        if (e.Key == Key.Enter && EntryGrid.SelectedItems.Count == 1 && EntryGrid.SelectedItem is EntryRow row)
        {
            OpenEntry(row.Entry);
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            GoUp();
            e.Handled = true;
        }
    }

    private void EntryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        var selected = Selected();
        RestoreButton.IsEnabled = !Restoring && selected.Count > 0;
        // Versions applies only to a single file, never to a folder or a multiple selection.
        VersionsButton.IsEnabled = !Restoring && selected.Count == 1 && selected[0] is { IsDirectory: false };
        SelectionText.Text = selected.Count == 0 ? Strings.Restore_SelectHint : string.Format(Strings.Restore_Selected, Format.Count(selected.Count));
    }

    /// <summary>Menü yalnız bir satırın üzerinde açılır; öğeleri seçime göre gösterilir.</summary>
    private void EntryGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // During a restore, or when the click was not on a row, the menu is suppressed entirely.
        if (Restoring || FindRow(e.OriginalSource) is not DataGridRow { Item: EntryRow row })
        {
            e.Handled = true; // boş alan: menüyü hiç açma
            return;
        }

        // Seçimin dışındaki bir satırda açıldıysa menü yalnız o satıra uygulanır.
        if (!EntryGrid.SelectedItems.Contains(row)) EntryGrid.SelectedItem = row;
        var single = Selected().Count == 1;
        // Open appears only for one folder, Versions only for one file, and "show in backup" for
        // any single item.
        MenuOpen.Visibility = single && row.Entry.IsDirectory ? Visibility.Visible : Visibility.Collapsed;
        MenuVersions.Visibility = single && !row.Entry.IsDirectory ? Visibility.Visible : Visibility.Collapsed;
        MenuShow.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MenuOpen_Click(object sender, RoutedEventArgs e)
    {
        // The list pattern matches only a selection of exactly one folder.
        if (Selected() is [{ IsDirectory: true } entry]) Navigate(entry.RelativePath);
    }

    private void ShowInBackup_Click(object sender, RoutedEventArgs e)
    {
        // Shows the entry's physical location inside the backup, not its original path.
        if (Selected() is [{ } entry]) ShowInExplorer(entry.PhysicalPath);
    }

    /// <summary>Yedekteki dosyayı gezginde seçili gösterir.</summary>
    internal static void ShowInExplorer(string path) => Explorer.Select(path);

    /// <summary>Tıklanan öğeden yukarı çıkarak içinde bulunduğu DataGridRow'u bulur.</summary>
    private static DataGridRow? FindRow(object source)
    {
        var element = source as DependencyObject;
        // Walks up through the visual tree for Visual or Visual3D elements and through the logical
        // tree otherwise, for example text content elements; it stops at the first row or returns
        // null at the root.
        while (element is not null and not DataGridRow)
            element = element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as DataGridRow;
    }

    private void Versions_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is [{ IsDirectory: false } entry]) ShowVersions(entry);
    }

    /// <summary>Dosyanın eski sürümleri ayrı bir pencerede gösterilir.</summary>
    private void ShowVersions(BackupEntry entry)
    {
        // Opens as a modal child and passes the same busy gate on, so restores started from that
        // window are blocked in the same way.
        if (_browser is { } browser)
            new FileVersionsWindow(_task, browser, entry, _isBusy) { Owner = this }.ShowDialog();
    }

    private void Where_Changed(object sender, RoutedEventArgs e)
    {
        if (OtherBox is null) return; // pencere kurulurken tetiklenir
        // The folder box and Browse button are active only when "other folder" is chosen.
        BrowseButton.IsEnabled = OtherRadio.IsChecked == true;
        OtherBox.IsEnabled = OtherRadio.IsChecked == true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Strings.Restore_ToOther };
        // The path is taken only when the dialog returns true; cancelling leaves the box
        // unchanged.
        if (dialog.ShowDialog(this) == true) OtherBox.Text = dialog.FolderName;
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var items = Selected();
        // Ignores clicks with no selection, no browser, or a restore already running.
        if (items.Count == 0 || _browser is not { } browser || Restoring) return;
        if (_isBusy())
        {
            MessageDialog.Show(this, Strings.Restore_BusyBackup, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string? target = null;
        if (OtherRadio.IsChecked == true)
        {
            target = OtherBox.Text.Trim();
            // The target must be fully qualified: "D:\\Out" passes, while "Out" or "\\Out" is
            // rejected.
            if (target.Length == 0 || !Path.IsPathFullyQualified(target))
            {
                MessageDialog.Show(this, Strings.Restore_ErrTarget, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A target inside any configured destination is refused, so restored files cannot land
            // inside the backup itself.
            if (_task.ConfiguredDestinations().Any(d => Restorer.IsInside(target, d)))
            {
                MessageDialog.Show(this, Strings.Restore_ErrTargetInBackup, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Keep is the fallback when neither KeepBoth nor Replace is checked.
        var policy = KeepBothRadio.IsChecked == true ? ExistingFilePolicy.KeepBoth
            : ReplaceRadio.IsChecked == true ? ExistingFilePolicy.Replace
            : ExistingFilePolicy.Keep;
        var request = new RestoreRequest
        {
            Task = _task,
            Point = _point,
            Items = items,
            TargetFolder = target,
            Existing = policy,
            KeepBothSuffix = Strings.Restore_KeepBothSuffix,
        };
        // Progress is created on the UI thread, so ShowProgress reports are posted back to that
        // thread.
        var progress = new Progress<RestoreProgress>(ShowProgress);

        // Önce ne yapılacağı sayılır, sonra onay sorulur.
        _restoreCancel = new CancellationTokenSource();
        // The UI is locked before planning, and Stop cancels planning through this token source.
        SetRestoring(true);
        RestorePlan? plan = null;
        string? error = null;
        // A cancelled plan leaves both plan and error null, so the method returns without a
        // message.
        try { plan = await Restorer.PlanAsync(browser, request, progress, _restoreCancel.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { error = ex.Message; }
        finally { EndRestoring(); }
        // A close that was requested during planning is carried out now that the phase has ended.
        if (_closeWhenDone)
        {
            Close();
            return;
        }
        if (plan == null)
        {
            if (error != null)
                MessageDialog.Show(this, string.Format(Strings.Restore_ErrList, error), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Declining the confirmation ends here; nothing has been written yet.
        if (!Confirm(items, plan, target)) return;

        // Onay beklenirken yedek başlamış olabilir, kapı yeniden sorulur.
        if (_isBusy())
        {
            MessageDialog.Show(this, Strings.Restore_BusyBackup, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A fresh token source is needed, because EndRestoring disposed the planning one.
        _restoreCancel = new CancellationTokenSource();
        SetRestoring(true);
        RestoreResult? result = null;
        try { result = await Restorer.ExecuteAsync(browser, plan, progress, _restoreCancel.Token); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { error = ex.Message; }
        finally { EndRestoring(); }
        if (_closeWhenDone)
        {
            Close();
            return;
        }
        // Reaching this point with no result means one of the caught exceptions set error.
        if (result == null)
        {
            MessageDialog.Show(this, string.Format(Strings.Restore_ErrList, error), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ShowResult(result, target);
    }

    private void EndRestoring()
    {
        _restoreCancel?.Dispose();
        _restoreCancel = null;
        SetRestoring(false);
    }

    /// <summary>Ne geri alınacağını özetleyip onay ister; durum ciddiyse varsayılan yanıt Hayır'dır.</summary>
    private bool Confirm(List<BackupEntry> items, RestorePlan plan, string? target)
    {
        var policy = plan.Request.Existing;
        // A single item is named in quotes; several items are reported only by count.
        var what = items is [{ } single] ? $"\"{single.Name}\"" : string.Format(Strings.Restore_ConfirmItems, Format.Count(items.Count));
        var lines = new List<string>
        {
            string.Format(Strings.Restore_Confirm, what, PointLabel(_point)),
            string.Format(Strings.Restore_ConfirmCount, Format.Count(plan.Files), Format.Bytes(plan.Bytes)),
            target == null ? Strings.Restore_ConfirmOriginal : string.Format(Strings.Restore_ConfirmOther, target),
        };
        if (plan.ExistingIdentical > 0)
            lines.Add(string.Format(Strings.Restore_ConfirmIdentical, Format.Count(plan.ExistingIdentical)));

        var asking = false;
        if (plan.ExistingDifferent > 0)
        {
            var count = Format.Count(plan.ExistingDifferent);
            lines.Add(policy switch
            {
                ExistingFilePolicy.KeepBoth => string.Format(Strings.Restore_ConfirmKeepBoth, count, Strings.Restore_KeepBothSuffix),
                ExistingFilePolicy.Replace => string.Format(Strings.Restore_ConfirmReplace, count),
                _ => string.Format(Strings.Restore_ConfirmKeep, count),
            });
            // KeepBoth with many differing files (for example 25, which is at least 20) adds a
            // warning and makes the dialog serious.
            if (policy == ExistingFilePolicy.KeepBoth && plan.ExistingDifferent >= ManyDuplicates)
            {
                asking = true;
                lines.Add(string.Format(Strings.Restore_ConfirmManyDuplicates, count));
            }
        }

        // The dialog is serious when many duplicates would be created or Replace would overwrite
        // at least one differing file; it then uses a warning icon and defaults to No.
        var serious = asking || policy == ExistingFilePolicy.Replace && plan.ExistingDifferent > 0;
        // Paragraphs are separated by blank lines; only an explicit Yes returns true.
        return MessageDialog.Show(this, string.Join(Environment.NewLine + Environment.NewLine, lines), Title,
            MessageBoxButton.YesNo, serious ? MessageBoxImage.Warning : MessageBoxImage.Question,
            serious ? MessageBoxResult.No : MessageBoxResult.Yes) == MessageBoxResult.Yes;
    }

    private void SetRestoring(bool on)
    {
        ProgressPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The bar stays indeterminate until the first non-preparing progress report arrives.
        ProgressBar.IsIndeterminate = on;
        ProgressBar.Value = 0;
        ProgressText.Text = on ? Strings.Restore_Preparing0 : "";
        ProgressFile.Text = "";
        RestoreButton.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        StopButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        StopButton.IsEnabled = true;
        // Locks every input that could change the destination, point, selection, target or policy
        // while a phase runs.
        foreach (var c in new Control[] { DestinationBox, PointBox, EntryGrid, OriginalRadio, OtherRadio, KeepRadio, KeepBothRadio, ReplaceRadio })
            c.IsEnabled = !on;
        BrowseButton.IsEnabled = !on && OtherRadio.IsChecked == true;
        OtherBox.IsEnabled = !on && OtherRadio.IsChecked == true;
        // Callers must update _restoreCancel before calling this, because both refresh calls read
        // Restoring.
        UpdatePathTexts();
        UpdateButtons();
    }

    private void ShowProgress(RestoreProgress p)
    {
        // Reports are posted asynchronously and can arrive after a phase has ended; those late
        // reports are ignored.
        if (!Restoring) return;
        if (p.Preparing)
        {
            ProgressBar.IsIndeterminate = true;
            ProgressText.Text = string.Format(Strings.Restore_Preparing, Format.Count(p.FilesTotal), Format.Bytes(p.BytesTotal));
        }
        else
        {
            ProgressBar.IsIndeterminate = false;
            // Uses a byte fraction when the byte total is known (250 of 1000 bytes gives 0.25),
            // falls back to a file fraction, and otherwise shows 0.
            ProgressBar.Value = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal
                : p.FilesTotal > 0 ? (double)p.FilesDone / p.FilesTotal : 0;
            ProgressText.Text = string.Format(Strings.Restore_Progress,
                Format.Count(p.FilesDone), Format.Count(p.FilesTotal), Format.Bytes(p.BytesDone), Format.Bytes(p.BytesTotal));
        }
        ProgressFile.Text = p.CurrentFile;
    }

    private void ShowResult(RestoreResult result, string? target)
    {
        var lines = new List<string>();
        // The summary lists cancellation or stop reason first, then the counts, then capped path
        // lists for files saved alongside, kept or failed.
        if (result.Cancelled) lines.Add(Strings.Restore_ResultCancelled);
        if (result.StoppedBy is { } stop) lines.Add(string.Format(Strings.Restore_ResultStopped, ErrorText(stop, null)));
        lines.Add(string.Format(Strings.Restore_ResultRestored, Format.Count(result.Restored), Format.Bytes(result.RestoredBytes)));
        if (result.Identical > 0) lines.Add(string.Format(Strings.Restore_ResultIdentical, Format.Count(result.Identical)));
        if (result.SavedAlongside.Count > 0)
            lines.Add(string.Format(Strings.Restore_ResultAlongside, Format.Count(result.SavedAlongside.Count)) + Environment.NewLine + PathList(result.SavedAlongside));
        if (result.KeptExisting.Count > 0)
            lines.Add(string.Format(Strings.Restore_ResultKept, Format.Count(result.KeptExisting.Count)) + Environment.NewLine + PathList(result.KeptExisting));
        if (result.Failed.Count > 0)
            lines.Add(string.Format(Strings.Restore_ResultFailed, Format.Count(result.Failed.Count)) + Environment.NewLine +
                PathList(result.Failed.Select(f => f.Path + " — " + ErrorText(f.Code, f.Detail)).ToList()));

        // Failures or a stop reason raise the icon to a warning.
        var image = result.Failed.Count > 0 || result.StoppedBy != null ? MessageBoxImage.Warning : MessageBoxImage.Information;
        var text = string.Join(Environment.NewLine + Environment.NewLine, lines);
        // Offers to open the target only for a restore to another folder that restored at least
        // one file and whose folder exists.
        if (target != null && result.Restored > 0 && Directory.Exists(target))
        {
            text += Environment.NewLine + Environment.NewLine + Strings.Restore_OpenTargetQuestion;
            if (MessageDialog.Show(this, text, Title, MessageBoxButton.YesNo, image, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                Explorer.OpenFolder(target);
        }
        else MessageDialog.Show(this, text, Title, MessageBoxButton.OK, image);
    }

    private static string PathList(List<string> paths)
    {
        // Lists at most 10 paths; for 13 paths it shows 10 bullets plus a line saying 3 more.
        var shown = paths.Take(ListedPaths).Select(p => "• " + p).ToList();
        if (paths.Count > ListedPaths) shown.Add(string.Format(Strings.Restore_ResultMore, Format.Count(paths.Count - ListedPaths)));
        return string.Join(Environment.NewLine, shown);
    }

    /// <summary>
    /// Known codes map to localized messages, credential rejection uses the shared event text, and
    /// any other code shows its detail, or the code itself when there is no detail.
    /// </summary>
    internal static string ErrorText(string code, string? detail) => code switch
    {
        "RestoreNoOriginalPath" => Strings.Restore_ErrNoOriginal,
        "RestoreIntoBackup" => Strings.Restore_ErrIntoBackup,
        "DiskFull" => Strings.Restore_ErrDiskFull,
        "AccessDenied" => Strings.Restore_ErrAccessDenied,
        "FileInUse" => Strings.Restore_ErrFileInUse,
        "PathTooLong" => Strings.Restore_ErrPathTooLong,
        "NotFound" => Strings.Restore_ErrNotFound,
        "NetworkError" or "NetworkPathNotFound" => Strings.Restore_ErrNetwork,
        "NetworkCredentialsRejected" => Format.EventMessage(code, null),
        _ => detail ?? code,
    };

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Cancels the running phase and disables Stop to prevent repeat clicks; SetRestoring
        // enables it again for the next phase.
        _restoreCancel?.Cancel();
        StopButton.IsEnabled = false;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!Restoring) return;
        // Closing is refused while a phase runs; the phase is cancelled and Restore_Click closes
        // the window once it finishes.
        e.Cancel = true;
        _closeWhenDone = true;
        _restoreCancel?.Cancel();
    }

    /// <summary>
    /// Pairs a destination path with its display label for the destination chooser.
    /// </summary>
    private sealed record DestinationItem(string Path, string Label);

    /// <summary>
    /// Pairs a restore point with its display label for the point chooser.
    /// </summary>
    private sealed record PointItem(RestorePoint Point, string Label);

    /// <summary>Listede görünen bir satır. Klasörlerin boyutu -1 sayılır; böylece boyuta göre sıralamada dosyalardan ayrı durur.</summary>
    public sealed class EntryRow(BackupEntry entry)
    {
        public BackupEntry Entry { get; } = entry;
        public string Name => Entry.Name;
        public string Glyph => Entry.IsDirectory ? "\uF12B" : "\uE7C3";
        public long Length => Entry.IsDirectory ? -1 : Entry.Length;
        public string SizeText => Entry.IsDirectory ? "" : Format.Bytes(Entry.Length);
        /// <summary>
        /// The raw UTC time is exposed alongside the formatted text, so it can be used for sorting
        /// while the text is used for display.
        /// </summary>
        public DateTime Modified => Entry.LastWriteUtc;
        public string ModifiedText => Format.LocalTime(Entry.LastWriteUtc);

        public override string ToString() => Name;
    }
}
