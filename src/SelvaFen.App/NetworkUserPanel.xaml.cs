using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelvaFen.App.Resources;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.App;

public partial class NetworkUserPanel : UserControl
{
    /// <summary>
    /// Loaded settings. They are read only to tell whether a protected password exists and to test
    /// with it when the password box is empty.
    /// </summary>
    private NetworkCredentials _saved = new();
    private string _destination = "";
    /// <summary>
    /// _suggested allows one automatic probe per destination. Setting a new Destination resets it.
    /// </summary>
    private bool _active = true, _suggested;
    /// <summary>
    /// Each test click increments this counter, and only the test holding the latest value may show
    /// its result.
    /// </summary>
    private int _testVersion;

    public NetworkUserPanel()
    {
        InitializeComponent();
    }

    public void Load(NetworkCredentials saved)
    {
        _saved = saved;
        EnabledBox.IsChecked = saved.Enabled;
        UserBox.Text = saved.UserName;
        Update();
    }

    /// <summary>The destination being edited; a change hides the panel's current verdict.</summary>
    public string Destination
    {
        get => _destination;
        set
        {
            // A verdict or suggestion belongs to the old destination, so both are reset.
            // Visibility is re-evaluated even when the value is unchanged.
            if (value != _destination) { _destination = value; _suggested = false; HideResult(); }
            ShowIfUseful();
        }
    }

    /// <summary>Whether the panel's section is active; an inactive panel stays hidden and is not validated.</summary>
    public bool Active
    {
        get => _active;
        set { _active = value; ShowIfUseful(); }
    }

    private bool OnNetwork => DestinationCheck.IsNetworkPath(_destination);

    private void ShowIfUseful() => Visibility = OnNetwork && _active ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Checkbox ticked AND the destination really on a network.</summary>
    public bool IsOn => OnNetwork && EnabledBox.IsChecked == true;

    /// <summary><paramref name="missingUser"/> when the checked credentials lack the account name; otherwise null.</summary>
    public string? Validate(string missingUser)
        => _active && IsOn && string.IsNullOrWhiteSpace(UserBox.Text) ? missingUser : null;

    /// <summary>
    /// Copies the panel into target. When off, all three fields are cleared, so no password stays
    /// stored for a local destination or an unticked box.
    /// </summary>
    public void ApplyTo(NetworkCredentials target)
    {
        if (!IsOn)
        {
            target.Enabled = false;
            target.UserName = "";
            target.ProtectedPassword = "";
            return;
        }
        target.Enabled = true;
        target.UserName = UserBox.Text.Trim();
        // An empty box leaves target's password untouched. A typed one is written here only in
        // protected form.
        if (PasswordBox.Password.Length > 0) target.ProtectedPassword = SecretProtector.Protect(PasswordBox.Password);
    }

    /// <summary>
    /// A verdict shown before the tick changed was reached under the other setting, so it is
    /// hidden.
    /// </summary>
    private void Enabled_Changed(object sender, System.Windows.RoutedEventArgs e) { Update(); HideResult(); }

    private void Update()
    {
        // This can run while the markup is still loading, before Fields is assigned.
        if (Fields == null) return;
        bool on = EnabledBox.IsChecked == true;
        // An empty password keeps the protected one.
        Fields.IsEnabled = on;
        // The keep-password hint is added only when the box is ticked and a protected password was
        // loaded.
        PasswordBox.HasSavedPassword = _saved.ProtectedPassword.Length > 0;
        Hint.Text = on && _saved.ProtectedPassword.Length > 0
            ? $"{Strings.Editor_NetHint} {Strings.Editor_NetPasswordKeep}"
            : Strings.Editor_NetHint;
    }

    /// <summary>Once per destination: turn the credentials on when the destination refuses access without them.</summary>
    public async Task SuggestAsync()
    {
        // Skipped when hidden (local or inactive), when this destination was already probed, or
        // when already ticked. The flag is set before the await, so a second call during the check
        // does nothing.
        if (Visibility != Visibility.Visible || _suggested || EnabledBox.IsChecked == true) return;
        _suggested = true;
        string destination = _destination;
        // Probes with no credentials, to see whether the destination refuses access on its own.
        var check = await DestinationCheck.RunAsync(destination, null, null);
        // Only those two codes tick the box. The box is ticked only if the destination is
        // unchanged and the user has not ticked it while the check ran.
        if (!check.Ok && check.Code is "AccessDenied" or "NetworkCredentialsRejected"
            && destination == _destination && EnabledBox.IsChecked != true)
        {
            EnabledBox.IsChecked = true;
            ShowResult(Strings.Net_NeedsCredentials, RunStatus.Warning);
            // Focus goes to the user name, the field Validate requires once the box is ticked.
            UserBox.Focus();
        }
    }

    private async void Test_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string destination = _destination;  // What the user is testing right now
        bool on = EnabledBox.IsChecked == true;
        // An empty box falls back to the saved password, so a test works without retyping it.
        string password = PasswordBox.Password.Length > 0 ? PasswordBox.Password
                                                          : SecretProtector.Unprotect(_saved.ProtectedPassword);
        int version = ++_testVersion;
        // A superseded test returns before re-enabling the button. The newest test re-enables it.
        TestButton.IsEnabled = false;
        ShowResult(Strings.Net_Testing, RunStatus.None);
        // Credentials are sent only when ticked. Unticked, the test checks bare access.
        var result = await DestinationCheck.RunAsync(destination, on ? UserBox.Text : null, on ? password : null);
        if (version != _testVersion) return;  // A newer test is under way: its own result wins
        TestButton.IsEnabled = true;
        if (destination != _destination) { HideResult(); return; }  // The destination changed while testing
        // A failure without a code is reported as "UnexpectedError". Any detail goes on its own
        // line.
        ShowResult(result.Ok
            ? Strings.Net_TestOk
            : Format.EventMessage(result.Code ?? "UnexpectedError", null)
              + (string.IsNullOrEmpty(result.Detail) ? "" : "\n" + result.Detail),
            result.Ok ? RunStatus.Success : RunStatus.Failed);
    }

    private void ShowResult(string text, RunStatus status)
    {
        Result.Text = text;
        Result.Visibility = Visibility.Visible;
        // Loaded priority defers the scroll until Result has been laid out with its new text.
        Format.SetStatusText(Result, status);
        // Bring the result into view once it is laid out.
        Dispatcher.BeginInvoke(new Action(() => Result.BringIntoView()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void HideResult()
    {
        // Result can still be null while the markup loads.
        if (Result != null) Result.Visibility = Visibility.Collapsed;
    }
}
