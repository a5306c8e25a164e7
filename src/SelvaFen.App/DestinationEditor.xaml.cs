/*
 * Edits one backup destination inside a WPF form: its path, whether it is enabled or optional and
 * after how many days, disk rotation, and the BitLocker and network-login panels. The constructor
 * copies the saved destination into the controls and into a private disk list, and ToDestination
 * builds a fresh BackupDestination from them, falling back to the saved day counts when a box does
 * not parse. Disk actions run one at a time through Guarded. Each reads the drive off the UI
 * thread with LookAsync, writes the disk's file with WriteFileAsync, and only then updates _disks
 * and DiskRenames and raises Changed. ProbeDiskAsync marks which listed disk sits at the path, and
 * ShowDisks redraws the list from _disks and _connected.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SelvaFen.App.Resources;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using Microsoft.Data.Sqlite;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;

namespace SelvaFen.App;

public partial class DestinationEditor : UserControl
{
    /// <summary>
    /// The destination as loaded. ToDestination takes its day counts when a box is invalid, starts
    /// from its BitLocker and network settings, and hands it to OptionalSince and RotationSince for
    /// comparison.
    /// </summary>
    private readonly BackupDestination _saved;
    /// <summary>
    /// Position among the destinations. Index 0 is the first one, which cannot be removed, disabled
    /// or made optional.
    /// </summary>
    private int _index;
    private readonly Guid _taskId;
    /// <summary>
    /// Looks up the last backup time for a record key. When it is null, every disk reads as never
    /// backed up.
    /// </summary>
    private readonly Func<string, DateTime?>? _lastBackup;
    /// <summary>
    /// Working copy of the disks. The constructor clones each one, so edits never reach
    /// saved.Disks, and changes swap in new RotationDisk objects instead of mutating entries.
    /// </summary>
    private readonly List<RotationDisk> _disks;
    /// <summary>
    /// Id of the listed disk whose file at the path belongs to this task, or null when no such disk
    /// is present.
    /// </summary>
    private Guid? _connected;
    /// <summary>
    /// True while a Guarded disk action runs. It keeps the disk buttons off and makes further
    /// clicks do nothing.
    /// </summary>
    private bool _working;

    /// <summary>New names for disks that were taken back, renamed, replaced or retired here, by disk id.</summary>
    public Dictionary<Guid, string> DiskRenames { get; } = new();

    /// <summary>
    /// The order matters here. PathBox is filled before ShowDisks because the record keys use the
    /// path, and Index is set last because its setter calls UpdateEnabled, which reads the check
    /// boxes loaded above.
    /// </summary>
    public DestinationEditor(BackupDestination saved, int index, Guid taskId = default, Func<string, DateTime?>? lastBackup = null)
    {
        InitializeComponent();
        _saved = saved;
        _taskId = taskId;
        _lastBackup = lastBackup;
        PathBox.Text = saved.Path;
        EnabledBox.IsChecked = saved.Enabled;
        OptionalBox.IsChecked = saved.Optional;
        // A saved value outside the range is shown already clamped, so the box starts out valid.
        OptionalDaysBox.Text = BackupDestination.ClampOptionalDays(saved.OptionalDays).ToString(CultureInfo.CurrentCulture);
        AutomationProperties.SetName(OptionalDaysBox, Strings.Editor_DestinationOptionalDaysBefore);
        // Each disk is cloned field by field, so later edits leave the saved destination
        // untouched.
        _disks = [.. saved.Disks.Select(d => new RotationDisk { Id = d.Id, Name = d.Name, RegisteredUtc = d.RegisteredUtc, VolumeSerial = d.VolumeSerial })];
        RotationBox.IsChecked = saved.Rotation;
        RotationDaysBox.Text = BackupDestination.ClampRotationDays(saved.RotationDays).ToString(CultureInfo.CurrentCulture);
        AutomationProperties.SetName(RotationDaysBox, Strings.Editor_RotationDaysBefore);
        ShowDisks();
        BitLocker.Load(saved.BitLocker);
        NetworkUser.Load(saved.Network);
        Index = index;
        KindIcon.Text = SourceIcon.DestinationGlyph(PathText);
        KindIcon.ToolTip = SourceIcon.DestinationLabel(PathText);
        // The probe waits for Loaded. Rotation_Changed also ignores the Checked event raised while
        // the constructor sets RotationBox.
        Loaded += async (_, _) => await ProbeDiskAsync();
    }

    public event EventHandler? Changed;
    public event EventHandler? RemoveRequested;
    /// <summary>-1 up, +1 down.</summary>
    public event EventHandler<int>? MoveRequested;

    /// <summary>Whether several destinations exist at all.</summary>
    public void SetMovable(bool movable, bool canMoveUp, bool canMoveDown)
    {
        // Both move buttons are hidden unless there are several destinations. Their screen-reader
        // names use Title.Text as it stands, so they match the title only when Index was set
        // first.
        MoveUpButton.Visibility = MoveDownButton.Visibility = movable ? Visibility.Visible : Visibility.Collapsed;
        MoveUpButton.IsEnabled = canMoveUp;
        MoveDownButton.IsEnabled = canMoveDown;
        AutomationProperties.SetName(MoveUpButton, Strings.Btn_MoveUp + " " + Title.Text);
        AutomationProperties.SetName(MoveDownButton, Strings.Btn_MoveDown + " " + Title.Text);
    }

    /// <summary>
    /// A negative step focuses the up button and anything else the down button, so focus can follow
    /// the card after it moves.
    /// </summary>
    public void FocusMove(int step) => (step < 0 ? MoveUpButton : MoveDownButton).Focus();

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveRequested?.Invoke(this, -1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveRequested?.Invoke(this, 1);
    /// <summary>Raised when the path box loses focus.</summary>
    public event RoutedEventHandler? PathLostFocus;

    public int Index
    {
        get => _index;
        set
        {
            _index = value;
            var first = value == 0;
            // Index 0 gets the plain title. Index 2, for example, is formatted with 3, so users
            // see numbers counted from one.
            Title.Text = first ? Strings.Editor_Destination : string.Format(Strings.Editor_DestinationN, value + 1);
            // The first destination hides remove, optional and enabled, and IsActive counts it as
            // always active whatever EnabledBox says.
            RemoveButton.Visibility = OptionalPanel.Visibility = EnabledBox.Visibility = first ? Visibility.Collapsed : Visibility.Visible;
            AutomationProperties.SetName(PathBox, Title.Text);
            AutomationProperties.SetName(RemoveButton, Strings.Btn_Remove + " " + Title.Text);
            UpdateEnabled();
        }
    }

    /// <summary>The control the caller attaches its own error handler to.</summary>
    public TextBox Box => PathBox;
    public string PathText => PathBox.Text.Trim();
    /// <summary>
    /// Index 0 is active even if EnabledBox is unchecked, matching its hidden check box.
    /// </summary>
    public bool IsActive => _index == 0 || EnabledBox.IsChecked == true;

    /// <summary>Warning for this path (from its last run), shown below it. Null clears it.</summary>
    public string? HintText
    {
        // Null or empty text collapses the hint, so it takes no room.
        set { Hint.Text = value ?? ""; Hint.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }

    /// <summary>Re-draws the icon and updates the panels from the current path.</summary>
    public void Refresh()
    {
        KindIcon.Text = SourceIcon.DestinationGlyph(PathText);
        KindIcon.ToolTip = SourceIcon.DestinationLabel(PathText);
        // The panels receive the trimmed path and the active state, so their own checks follow the
        // destination.
        BitLocker.Destination = NetworkUser.Destination = PathText;
        BitLocker.Active = NetworkUser.Active = IsActive;
        // On a share the rotation panel is hidden, unless rotation is already checked. That way
        // the user can still see it and turn it off, and ValidateRotation reports the share error.
        RotationPanel.Visibility = IsShare && RotationBox.IsChecked != true ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Rotating writes the file next to the copy; a share will not take it.</summary>
    private bool IsShare => PathText.StartsWith(@"\\", StringComparison.Ordinal) || PathText.StartsWith("//", StringComparison.Ordinal);

    /// <summary>
    /// Only a destination after the first can be optional, whatever the hidden box holds.
    /// </summary>
    private bool IsOptional => _index > 0 && OptionalBox.IsChecked == true;

    public BackupDestination ToDestination()
    {
        // The day counts fall back to the saved values when a box is out of range. For example,
        // "400" fails TryOptionalDays, so the saved days pass through ClampOptionalDays instead.
        var optional = IsOptional;
        var destination = new BackupDestination
        {
            Path = PathText,
            Enabled = IsActive,
            Optional = optional,
            OptionalDays = TryOptionalDays(out var days) ? days : BackupDestination.ClampOptionalDays(_saved.OptionalDays),
            OptionalSinceUtc = BackupDestination.OptionalSince(_saved, PathText, IsActive, optional, DateTime.UtcNow),
            Rotation = IsRotation,
            Disks = [.. _disks],
            RotationDays = TryRotationDays(out var rotationDays) ? rotationDays : BackupDestination.ClampRotationDays(_saved.RotationDays),
            RotationSinceUtc = BackupDestination.RotationSince(_saved, PathText, IsActive, IsRotation, DateTime.UtcNow),
            BitLocker = new BitLockerUnlock { Enabled = _saved.BitLocker.Enabled, ProtectedPassword = _saved.BitLocker.ProtectedPassword },
            Network = new NetworkCredentials { Enabled = _saved.Network.Enabled, UserName = _saved.Network.UserName, ProtectedPassword = _saved.Network.ProtectedPassword },
        };
        // The BitLocker and network objects start as copies of the saved settings, and each
        // panel's ApplyTo then writes its own state over them.
        BitLocker.ApplyTo(destination.BitLocker);
        NetworkUser.ApplyTo(destination.Network);
        return destination;
    }

    /// <summary>Validation message for the BitLocker password, or null if it may stay.</summary>
    public string? ValidateBitLocker() =>
        BitLocker.Validate(_index == 0 ? Strings.Editor_ErrBitLockerPassword : string.Format(Strings.Editor_ErrBitLockerPasswordN, _index + 1));

    public string? ValidateNetworkUser() =>
        NetworkUser.Validate(_index == 0 ? Strings.Editor_ErrNetUser : string.Format(Strings.Editor_ErrNetUserN, _index + 1));

    /// <summary>
    /// The format arguments are the one-based destination number and the bounds 1 and 365 that
    /// TryOptionalDays enforces.
    /// </summary>
    public string? ValidateOptional()
    {
        // The days only matter once the destination has been missing for that long — and only one
        // that actually matters is worth an error.
        return IsActive && IsOptional && !TryOptionalDays(out _)
            ? string.Format(Strings.Editor_ErrOptionalDaysN, _index + 1, 1, 365)
            : null;
    }

    /// <summary>
    /// The text is parsed in the current culture. "0", "366" and "abc" all fail, and days holds the
    /// parsed number even when out of range, so callers use it only on true.
    /// </summary>
    private bool TryOptionalDays(out int days) =>
        int.TryParse(OptionalDaysBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out days)
        && days is >= 1 and <= 365;

    private bool TryRotationDays(out int days) =>
        int.TryParse(RotationDaysBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out days)
        && days is >= 1 and <= 365;

    /// <summary>Message for a rotation with nothing to rotate to, or null when it may stay.</summary>
    public string? ValidateRotation()
    {
        // The checks run in this order: share first, then an empty disk list, then the day count.
        // A destination that is inactive or not rotating is never reported.
        if (!IsActive || !IsRotation) return null;
        var number = _index + 1;
        if (IsShare) return string.Format(Strings.Editor_ErrRotationShare, number);
        if (_disks.Count == 0) return string.Format(Strings.Editor_ErrRotationNoDisks, number);
        return TryRotationDays(out _) ? null : string.Format(Strings.Editor_ErrRotationDaysN, number, 1, 365);
    }

    private bool IsRotation => RotationBox.IsChecked == true;

    private void ShowDisks()
    {
        // The rows are rebuilt on every call, so the selection is kept by disk id and restored
        // below. It is cleared when that disk is no longer listed.
        var selected = (DiskList.SelectedItem as DiskRow)?.Disk.Id;
        var rows = _disks.Select(d =>
        {
            DateTime? last;
            // Each disk's last backup is looked up by a key built from the current path and the
            // disk id. A database error shows that disk as never backed up instead of failing the
            // redraw.
            try { last = _lastBackup?.Invoke(RotationDisks.RecordKey(PathText, d.Id)); }
            catch (SqliteException) { last = null; }
            var text = last is { } at ? string.Format(Strings.Editor_RotationLast, Format.LocalTime(at)) : Strings.Editor_RotationNever;
            return new DiskRow(d, text, d.Id == _connected);
        }).ToList();
        DiskList.ItemsSource = rows;
        DiskList.SelectedItem = rows.FirstOrDefault(r => r.Disk.Id == selected);
        // The list and the no-disks text swap visibility, so exactly one of them shows.
        DiskList.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoDisksText.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateDiskButtons();
    }

    private void UpdateDiskButtons()
    {
        // Rename, replace and retire need a selected disk and no action in progress.
        var selected = DiskList.SelectedItem is DiskRow && !_working;
        RenameButton.IsEnabled = ReplaceButton.IsEnabled = RetireButton.IsEnabled = selected;
    }

    /// <summary>
    /// A display row. The connected flag is fixed when the row is built, so ShowDisks has to run
    /// again whenever _connected changes.
    /// </summary>
    internal sealed class DiskRow(RotationDisk disk, string lastText, bool connected)
    {
        public RotationDisk Disk { get; } = disk;
        public string Name => Disk.Name;
        /// <summary>Never, or when the last backup went to this disk.</summary>
        public string LastText { get; } = lastText;
        public string StateText => connected ? Strings.Editor_RotationConnected : "";
        /// <summary>
        /// A disconnected row leaves out the empty state text, so it has no trailing separator.
        /// </summary>
        public override string ToString() => connected ? $"{Name}, {LastText}, {StateText}" : $"{Name}, {LastText}";
    }

    private void DiskList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDiskButtons();

    private void Rotation_Changed(object sender, RoutedEventArgs e)
    {
        // This is skipped before Loaded, while the constructor sets RotationBox. It then redraws
        // the fields and re-probes the disk without waiting.
        if (!IsLoaded) return;
        UpdateEnabled();
        Refresh();
        _ = ProbeDiskAsync();
    }

    private void ShowDiskMessage(string? text)
    {
        DiskMessage.Text = text ?? "";
        DiskMessage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    public async Task ProbeDiskAsync()
    {
        // With nothing to probe (rotation off, empty or invalid path, or a share), no disk counts
        // as connected.
        if (!IsRotation || PathText.Length == 0 || IsShare || !DestinationCheck.IsValidPath(PathText))
        {
            SetConnected(null);
            return;
        }
        var path = PathText;

        // The file is read off the UI thread because the typed drive may be slow or missing.
        var connected = await Task.Run<Guid?>(() =>
        {
            // A drive the user typed may not be there — the disk then simply counts as not connected.
            try
            {
                var (found, _) = RotationDisks.Read(path);
                // A file counts only when it names this task. A file left by another task counts
                // as no disk.
                return found is not null && found.TaskId == _taskId ? found.DiskId : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return null;
            }
        });
        // The result is dropped if the path was edited during the read, since it describes the old
        // path.
        if (path == PathText)
            SetConnected(connected);
    }

    private void SetConnected(Guid? id)
    {
        // The list is redrawn only when the connected disk actually changes.
        if (_connected == id) return;
        _connected = id;
        ShowDisks();
    }

    /// <summary>
    /// This returns null after showing its own message, or silently when the control has unloaded
    /// or the path changed. Callers simply stop on null.
    /// </summary>
    private async Task<Look?> LookAsync()
    {
        ShowDiskMessage(null);
        var path = PathText;
        var window = Window.GetWindow(this)!;
        if (path.Length == 0 || !DestinationCheck.IsValidPath(path))
        {
            MessageDialog.Show(window, Strings.Rotation_NoPath, Strings.Rotation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        if (IsShare)
        {
            MessageDialog.Show(window, Strings.Rotation_NotLocal, Strings.Rotation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        try
        {
            var result = await Task.Run(() =>
            {
                // A drive the user typed may not be there — say so instead of letting the write
                // fail (or create the folders on the wrong root) below.
                var root = Path.GetPathRoot(Path.GetFullPath(path))!;
                if (!Directory.Exists(root)) throw new DriveNotFoundException(root);
                var (file, damaged) = RotationDisks.Read(path);
                // HasBackup means a SelvaFen-Current folder already exists under the path.
                // RegisterAsync uses it to spot an unregistered disk that already holds a backup.
                return new Look(file, damaged, Directory.Exists(Path.Combine(path, "SelvaFen-Current")), RotationDisks.VolumeSerialOf(path));
            });
            // The window may have moved on while this read ran.
            return IsLoaded && path == PathText ? result : null;
        }
        catch (Exception) when (!IsLoaded)
        {
            return null;
        }
        catch (DriveNotFoundException ex)
        {
            MessageDialog.Show(window, string.Format(Strings.Rotation_NotThere, ex.Message), Strings.Rotation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MessageDialog.Show(window, string.Format(Strings.Rotation_Unreadable, ex.Message), Strings.Rotation_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return null;
    }

    /// <summary>New name, or null if cancelled or not valid among <paramref name="renaming"/>'s peers.</summary>
    private string? AskName(string title, string value, string? hint, Guid? renaming = null)
    {
        // The validator rejects empty text and any name already used by another disk. Peers' names
        // are trimmed and compared ignoring case, and the disk being renamed is skipped.
        var dialog = new TextInputDialog(title, Strings.Rotation_NamePrompt, value, hint, text =>
        {
            if (text.Length == 0) return Strings.Rotation_ErrNameEmpty;
            return _disks.Any(d => d.Id != renaming && string.Equals(d.Name.Trim(), text, StringComparison.CurrentCultureIgnoreCase))
                ? Strings.Rotation_ErrNameTaken : null;
        }) { Owner = Window.GetWindow(this) };
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private string NextName()
    {
        // Numbering starts after the count and climbs past names already in use. With two disks
        // and the default name for 3 taken, the name for 4 is returned.
        var number = _disks.Count + 1;
        while (true)
        {
            var name = string.Format(Strings.Rotation_DefaultName, number);
            if (!_disks.Any(d => string.Equals(d.Name, name, StringComparison.CurrentCultureIgnoreCase))) return name;
            number++;
        }
    }

    private async Task<bool> WriteFileAsync(RotationDisk disk)
    {
        var path = PathText;
        // The written file records the disk's identity, this task, the disk name, the volume
        // serial, the registration time and this machine's name.
        var file = new DiskFile(disk.Id, _taskId, disk.Name, disk.VolumeSerial, disk.RegisteredUtc, Environment.MachineName);
        try
        {
            // On false, a message has already been shown. Callers change _disks only on true, so
            // the list does not move ahead of what is on the disk.
            await Task.Run(() => RotationDisks.Write(path, file));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MessageDialog.Show(Window.GetWindow(this)!, string.Format(Strings.Rotation_WriteFailed, ex.Message), Strings.Rotation_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private bool Confirm(string text) =>
        MessageDialog.Show(Window.GetWindow(this)!, text, Strings.Rotation_Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    private void Done(RotationDisk disk, string message)
    {
        // The disk is marked connected directly, since its file was just written at this path,
        // instead of probing again.
        _connected = disk.Id;
        ShowDisks();
        // The row for the disk is selected again, because ShowDisks rebuilt the rows.
        DiskList.SelectedItem = ((List<DiskRow>)DiskList.ItemsSource).FirstOrDefault(r => r.Disk.Id == disk.Id);
        ShowDiskMessage(message + " " + Strings.Rotation_SaveToKeep);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async void Register_Click(object sender, RoutedEventArgs e) => await Guarded(RegisterAsync);

    private async void Rename_Click(object sender, RoutedEventArgs e) => await Guarded(RenameAsync);

    private async void Replace_Click(object sender, RoutedEventArgs e) => await Guarded(ReplaceAsync);

    /// <summary>
    /// Retire is synchronous and is wrapped as a completed task so it shares Guarded's
    /// one-at-a-time rule.
    /// </summary>
    private async void Retire_Click(object sender, RoutedEventArgs e) => await Guarded(() =>
    {
        Retire();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Lets the caller see that a disk action is still running.
    /// </summary>
    public bool IsWorkingOnDisks => _working;

    /// <summary>Runs one disk operation at a time, with the disk buttons disabled meanwhile.</summary>
    private async Task Guarded(Func<Task> operation)
    {
        // A click during a running action is ignored, not queued.
        if (_working) return;
        _working = true;
        RegisterButton.IsEnabled = RenameButton.IsEnabled = ReplaceButton.IsEnabled = RetireButton.IsEnabled = false;
        try
        {
            await operation();
        }
        finally
        {
            // Register is always re-enabled, while the other buttons follow the selection again
            // through UpdateDiskButtons.
            _working = false;
            RegisterButton.IsEnabled = true;
            UpdateDiskButtons();
        }
    }

    private async Task RegisterAsync()
    {
        var look = await LookAsync();
        if (look is null) return;
        var file = look.File;

        // The disk is already in our list: just confirm it.
        if (file is not null && file.TaskId == _taskId &&
            _disks.FirstOrDefault(d => d.Id == file.DiskId) is { } known)
        {
            // A missing serial on either side, or equal serials ignoring case, means the disk is
            // simply marked connected and nothing is written.
            if (known.VolumeSerial.Length == 0 || look.Serial.Length == 0 ||
                string.Equals(known.VolumeSerial, look.Serial, StringComparison.OrdinalIgnoreCase))
            {
                SetConnected(known.Id);
                ShowDiskMessage(string.Format(Strings.Rotation_AlreadyRegistered, known.Name));
                return;
            }
            // The file travels with the disk's contents, so a copied-over disk arrives as "already
            // registered" with another serial; a changed serial asks before it is claimed.
            if (!Confirm(string.Format(Strings.Rotation_ConfirmSerial, known.Name, known.VolumeSerial, look.Serial))) return;
            // The disk keeps its id, name and registration time and takes the new serial.
            var claimed = new RotationDisk { Id = known.Id, Name = known.Name, RegisteredUtc = known.RegisteredUtc, VolumeSerial = look.Serial };
            if (await WriteFileAsync(claimed))
            {
                _disks[_disks.IndexOf(known)] = claimed;
                Done(claimed, string.Format(Strings.Rotation_Confirmed, claimed.Name));
            }
            return;
        }

        // The user confirms once here before taking over another task's disk. Cancelling stops
        // every path below.
        if (file is not null && file.TaskId != _taskId && !Confirm(string.Format(Strings.Rotation_ConfirmOtherTask, file.Name))) return;

        // A disk of ours whose file now names another task: register it again with its own
        // identity, rather than under a new one.
        if (file is not null && file.TaskId != _taskId && _disks.FirstOrDefault(d => d.Id == file.DiskId) is { } listed)
        {
            // Same identity, rewritten so the file names this task again.
            var moved = new RotationDisk { Id = listed.Id, Name = listed.Name, RegisteredUtc = listed.RegisteredUtc, VolumeSerial = look.Serial };
            if (await WriteFileAsync(moved))
            {
                _disks[_disks.IndexOf(listed)] = moved;
                Done(moved, string.Format(Strings.Rotation_Registered, moved.Name));
            }
            return;
        }

        // No file, but a backup on the disk and a listed disk selected that is not connected:
        // ask whether this is that disk.
        if (file is null && look.HasBackup &&
            DiskList.SelectedItem is DiskRow chosen && chosen.Disk.Id != _connected)
        {
            var answer = MessageDialog.Show(Window.GetWindow(this)!, string.Format(Strings.Rotation_IsSelected, chosen.Disk.Name),
                Strings.Rotation_Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (answer == MessageBoxResult.Cancel) return;
            // No falls through to registering a new disk, and Cancel stops.
            if (answer == MessageBoxResult.Yes)
            {
                var same = new RotationDisk
                {
                    Id = chosen.Disk.Id,
                    Name = chosen.Disk.Name,
                    RegisteredUtc = chosen.Disk.RegisteredUtc,
                    VolumeSerial = look.Serial
                };
                if (await WriteFileAsync(same))
                {
                    _disks[_disks.IndexOf(chosen.Disk)] = same;
                    Done(same, string.Format(Strings.Rotation_Recognized, same.Name));
                }
                return;
            }
        }

        // takenBack means this task's file names a disk missing from the list, for example one
        // retired earlier. It keeps that disk's id.
        var takenBack = file is not null && file.TaskId == _taskId;
        var hint = takenBack ? string.Format(Strings.Rotation_TakenBack, file!.Name)
                 : look.Damaged ? Strings.Rotation_DamagedFile
                 : look.HasBackup ? string.Format(Strings.Rotation_HasBackup, PathText)
                 : null;
        // The old name is offered only when it is non-empty and not in use. Otherwise NextName
        // supplies a free default.
        var name = AskName(Strings.Rotation_RegisterTitle,
            takenBack && file!.Name.Length > 0 && !_disks.Any(d => string.Equals(d.Name, file.Name, StringComparison.CurrentCultureIgnoreCase)) ? file.Name : NextName(),
            hint);
        if (name is null) return;
        var fresh = new RotationDisk
        {
            Id = takenBack ? file!.DiskId : Guid.NewGuid(),
            Name = name,
            RegisteredUtc = DateTime.UtcNow,
            VolumeSerial = look.Serial
        };
        if (await WriteFileAsync(fresh))
        {
            _disks.Add(fresh);
            // A taken-back disk's id maps to its new name so the caller can relabel that disk's
            // history.
            if (takenBack) DiskRenames[fresh.Id] = fresh.Name;
            else DiskRenames.Remove(fresh.Id);
            Done(fresh, string.Format(Strings.Rotation_Registered, fresh.Name));
        }
    }

    private async Task RenameAsync()
    {
        // Without a selection nothing happens, although UpdateDiskButtons normally keeps Rename
        // disabled then.
        if (DiskList.SelectedItem is not DiskRow { Disk: var disk }) return;
        var name = AskName(Strings.Rotation_RenameTitle, disk.Name, null, disk.Id);
        // Cancelling or keeping the same name changes nothing.
        if (name is null || name == disk.Name) return;
        var renamed = new RotationDisk { Id = disk.Id, Name = name, RegisteredUtc = disk.RegisteredUtc, VolumeSerial = disk.VolumeSerial };
        _disks[_disks.IndexOf(disk)] = renamed;
        DiskRenames[disk.Id] = name;
        // The disk is probed first so the new name is written to its file only when it is plugged
        // in now. The list keeps the new name either way.
        await ProbeDiskAsync();
        if (_connected == disk.Id) await WriteFileAsync(renamed);
        ShowDisks();
        ShowDiskMessage(Strings.Rotation_SaveToKeep);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task ReplaceAsync()
    {
        // The message covers a call with nothing selected.
        if (DiskList.SelectedItem is not DiskRow { Disk: var old })
        {
            MessageDialog.Show(Window.GetWindow(this)!, Strings.Rotation_ReplaceSelect, Strings.Rotation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var look = await LookAsync();
        if (look is null) return;

        // A disk already registered to this task cannot stand in for another. The message says
        // whether it is the selected disk itself or a different listed one.
        if (look.File is { } file && file.TaskId == _taskId &&
            _disks.FirstOrDefault(d => d.Id == file.DiskId) is { } other)
        {
            MessageDialog.Show(Window.GetWindow(this)!,
                other.Id == old.Id ? string.Format(Strings.Rotation_ReplaceSame, old.Name) : string.Format(Strings.Rotation_ReplaceOther, other.Name, old.Name),
                Strings.Rotation_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (look.File is { } stray && stray.TaskId != _taskId && !Confirm(string.Format(Strings.Rotation_ConfirmOtherTask, stray.Name))) return;
        if (!Confirm(string.Format(Strings.Rotation_ConfirmReplace, old.Name))) return;

        // The replacement gets a new id but keeps the old name, so the list looks unchanged while
        // its history starts fresh.
        var fresh = new RotationDisk { Id = Guid.NewGuid(), Name = old.Name, RegisteredUtc = DateTime.UtcNow, VolumeSerial = look.Serial };
        if (await WriteFileAsync(fresh))
        {
            _disks[_disks.IndexOf(old)] = fresh;
            // The old id maps to a replaced-name label with today's short date, which keeps the
            // old disk's history apart under a distinct name.
            DiskRenames[old.Id] = string.Format(Strings.Rotation_ReplacedName, old.Name, DateTime.Now.ToString("d", CultureInfo.CurrentCulture));
            Done(fresh, string.Format(Strings.Rotation_Replaced, old.Name));
        }
    }

    private void Retire()
    {
        if (DiskList.SelectedItem is not DiskRow { Disk: var disk }) return;
        if (!Confirm(string.Format(Strings.Rotation_ConfirmRetire, disk.Name))) return;
        // The disk leaves the list at once. Its id maps to a retired-name label with today's short
        // date, and a retired disk that was connected is no longer marked.
        _disks.Remove(disk);
        DiskRenames[disk.Id] = string.Format(Strings.Rotation_RetiredName, disk.Name, DateTime.Now.ToString("d", CultureInfo.CurrentCulture));
        if (_connected == disk.Id) _connected = null;
        ShowDisks();
        ShowDiskMessage(string.Format(Strings.Rotation_Retired, disk.Name) + " " + Strings.Rotation_SaveToKeep);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Lets the BitLocker and network panels fill in their suggestions.</summary>
    public async Task SuggestAsync()
    {
        // The panels are run one after the other, BitLocker first.
        await BitLocker.SuggestAsync();
        await NetworkUser.SuggestAsync();
    }

    private void UpdateEnabled()
    {
        // The first three follow the active state. The days box follows only its check box, but a
        // disabled parent panel still disables it in WPF.
        OptionalPanel.IsEnabled = RotationPanel.IsEnabled = PathFields.IsEnabled = IsActive;
        OptionalDaysBox.IsEnabled = OptionalBox.IsChecked == true;
        RotationFields.Visibility = IsRotation ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unlike Enabled_Changed, this raises no Changed event.
    /// </summary>
    private void Optional_Changed(object sender, RoutedEventArgs e) => UpdateEnabled();

    private void Enabled_Changed(object sender, RoutedEventArgs e)
    {
        UpdateEnabled();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Path_Changed(object sender, TextChangedEventArgs e) =>
        Changed?.Invoke(this, EventArgs.Empty);

    private void Path_LostFocus(object sender, RoutedEventArgs e)
    {
        // The event is raised with PathBox as the sender. The list is redrawn because its record
        // keys use the path, and the disk is probed for the new path.
        PathLostFocus?.Invoke(PathBox, e);
        ShowDisks();
        _ = ProbeDiskAsync();
    }

    private void Remove_Click(object sender, RoutedEventArgs e) => RemoveRequested?.Invoke(this, EventArgs.Empty);

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        // The dialog opens at the typed folder only if it exists.
        if (PathProbe.DirectoryExists(PathText))
            dialog.InitialDirectory = PathText;
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            PathBox.Text = dialog.FolderName;
    }

    /// <summary>
    /// A LookAsync result: the disk file if one was read, whether it was damaged, whether a backup
    /// folder exists, and the volume serial.
    /// </summary>
    private sealed record Look(DiskFile? File, bool Damaged, bool HasBackup, string Serial);
}
