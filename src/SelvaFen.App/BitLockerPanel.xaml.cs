using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelvaFen.App.Resources;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.App;

public partial class BitLockerPanel : UserControl
{
    BitLockerUnlock _saved = new();
    string _destination = "";
    bool _active = true;
    /// <summary>
    /// Each check and each HideResult increases this number. A finished check shows its result only
    /// if the number is still the one it took.
    /// </summary>
    int _checkVersion;

    public BitLockerPanel() => InitializeComponent();

    public void Load(BitLockerUnlock saved)
    {
        _saved = saved;
        EnabledBox.IsChecked = saved.Enabled;
        Update();
    }

    // A new destination drops the result of a check made for the old one.
    public string Destination
    {
        get => _destination;
        set
        {
            // Only a real change drops the result. The visibility and the fields are refreshed
            // even when the same value is set again.
            if (value != _destination)
            {
                _destination = value;
                HideResult();
            }
            ShowIfUseful();
            Update();
        }
    }

    public bool Active
    {
        get => _active;
        set { _active = value; ShowIfUseful(); }
    }

    bool OnDrive => BitLocker.DriveOf(_destination) != null;

    void ShowIfUseful()
    {
        Visibility = OnDrive && _active ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool IsOn => OnDrive && EnabledBox.IsChecked == true;

    /// <summary>
    /// A saved password counts even when the box is empty.
    /// </summary>
    bool HasPassword => PasswordBox.Password.Length > 0 || _saved.ProtectedPassword.Length > 0;

    // Returns the given text when the unlock is on but no password was typed or saved.
    public string? Validate(string missingPassword)
        => _active && IsOn && !HasPassword ? missingPassword : null;

    public void ApplyTo(BitLockerUnlock target)
    {
        if (!IsOn)
        {
            target.Enabled = false;
            // Turning the unlock off also clears the stored password, so turning it on later needs
            // a new one.
            target.ProtectedPassword = "";
            return;
        }

        target.Enabled = true;
        // An empty box keeps what was saved: the panel never shows the old password, and a restart
        // of the app must not erase it by saving a page nobody retyped.
        if (PasswordBox.Password.Length > 0)
            target.ProtectedPassword = SecretProtector.Protect(PasswordBox.Password);
    }

    // Turning it off proves nothing, so an earlier result must not outlive the decision it named.
    void Enabled_Changed(object sender, RoutedEventArgs e) { Update(); HideResult(); }

    void Update()
    {
        if (Fields is null)
            return; // the check box can fire before the rest of the controls are connected

        // Without the engine an enabled, saved setup must still switch off; only turning it on is
        // pointless when there is nothing that could act.
        var supported = BitLocker.IsSupported;
        EnabledBox.IsEnabled = supported || EnabledBox.IsChecked == true;
        UnsupportedHint.Visibility = supported ? Visibility.Collapsed : Visibility.Visible;

        Fields.IsEnabled = supported && EnabledBox.IsChecked == true;
        PasswordBox.HasSavedPassword = _saved.ProtectedPassword.Length > 0;
        Hint.Text = _saved.ProtectedPassword.Length > 0
            ? Strings.Editor_BitLockerHint + " " + Strings.Editor_BitLockerKeep
            : Strings.Editor_BitLockerHint;
    }

    // When the destination drive is locked and the unlock is off, turn it on and ask for the password.
    public async Task SuggestAsync()
    {
        if (Visibility != Visibility.Visible || EnabledBox.IsChecked == true
            || !BitLocker.IsSupported || BitLocker.DriveOf(_destination) is not { } drive)
            return;

        // The destination is captured before the await. The suggestion is dropped if the
        // destination changed or the user ticked the box while the state was read.
        var destination = _destination;
        var state = await Task.Run(() => BitLocker.GetState(drive));
        if (state != BitLockerState.Locked || destination != _destination || EnabledBox.IsChecked == true)
            return;
        EnabledBox.IsChecked = true;
        ShowResult(string.Format(Strings.BitLocker_Suggest, drive), RunStatus.Warning);
        PasswordBox.Focus();
    }

    async void Check_Click(object sender, RoutedEventArgs e)
    {
        var drive = BitLocker.DriveOf(_destination);
        if (drive is null)
            return;
        // The password is read here; the check itself runs off the UI thread.
        var typed = PasswordBox.Password;
        // Both values are read on the UI thread because the check runs on a worker.
        var saved = _saved.ProtectedPassword;
        var version = ++_checkVersion;
        CheckButton.IsEnabled = false;
        ShowResult(Strings.BitLocker_Checking, RunStatus.None);
        var (text, status) = await Task.Run(() => Check(drive, typed, saved));
        // The button comes back even for a stale check; only its result is discarded below.
        CheckButton.IsEnabled = true;
        if (version != _checkVersion)
            return; // another check started, or the result was dropped: it no longer counts
        ShowResult(text, status);
    }

    static (string Text, RunStatus Status) Check(string drive, string typed, string saved)
    {
        switch (BitLocker.GetState(drive))
        {
            case BitLockerState.Unsupported:
                return (Strings.Editor_BitLockerUnsupported, RunStatus.Failed);
            case BitLockerState.NoDrive:
                return (string.Format(Strings.BitLocker_NoDrive, drive), RunStatus.Warning);
            case BitLockerState.PlainDrive:
                return (string.Format(Strings.BitLocker_NotEncrypted, drive), RunStatus.Warning);
            case BitLockerState.Unlocked:
                return (string.Format(Strings.BitLocker_AlreadyUnlocked, drive), RunStatus.Warning);
        }

        var unlock = new BitLockerUnlock
        {
            Enabled = true,
            ProtectedPassword = typed.Length > 0 ? SecretProtector.Protect(typed) : saved,
        };
        if (unlock.ProtectedPassword.Length is 0)
            return (Strings.BitLocker_NoPassword, RunStatus.Failed);

        var check = new BitLockerDrives();
        var opening = check.Open(drive + "\\", unlock);
        // A wrong password gets its own message. Any other failure shows the detail, else the
        // code, else "?".
        if (opening is null || !opening.UnlockedNow)
            return opening?.Code is "BitLockerWrongPassword"
                ? (string.Format(Strings.BitLocker_Wrong, drive), RunStatus.Failed)
                : (string.Format(Strings.BitLocker_Failed, drive, opening?.Detail ?? opening?.Code ?? "?"), RunStatus.Failed);

        // The check locks the drive again; a drive that stays open is reported as a warning.
        var (_, leftOpen) = check.LockAll().FirstOrDefault();
        return leftOpen is not null
            ? (string.Format(Strings.BitLocker_OkStillOpen, drive), RunStatus.Warning)
            : (string.Format(Strings.BitLocker_Ok, drive), RunStatus.Success);
    }

    void ShowResult(string text, RunStatus status)
    {
        Result.Text = text;
        Result.Visibility = Visibility.Visible;
        Format.SetStatusText(Result, status);
    }

    void HideResult()
    {
        // The version advances even when Result is not connected yet.
        _checkVersion++; // a check still running answers for what was hidden
        if (Result is not null)
            Result.Visibility = Visibility.Collapsed;
    }
}
