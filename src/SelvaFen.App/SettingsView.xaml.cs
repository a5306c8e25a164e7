using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Service;
using SelvaFen.Core.Storage;
using SelvaFen.Core.Updates;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace SelvaFen.App;

/// <summary>
/// The program-wide settings (settings.json): appearance, e-mail and digests, how long the history is kept,
/// update checks and the configuration copy on the destinations, saved together with the agent's autostart.
/// What cannot wait for Save acts at once: the theme and accent, the test mails, the service, and the export
/// and import of the whole configuration.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>Ten years of history at most; 0 keeps all of it.</summary>
    private const int MaxHistoryDays = 3650;

    /// <summary>
    /// Enums are written by name. The same options are used both to write and to read _savedText,
    /// so a round trip gives back the same text and comparing it is meaningful.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    // Set by Initialize, before the view is shown.
    private SettingsStore _store = null!;
    private TaskStore _tasks = null!;
    private SelvaFenDatabase _database = null!;
    private SelvaFenPaths _paths = null!;

    /// <summary>The settings as saved, as their JSON text: the form starts from them and is compared with them.</summary>
    private string _savedText = Text(new AppSettings());

    /// <summary>The agent's autostart as found; null when this window does not offer it.</summary>
    private bool? _agentSaved;

    private bool _removeConfigCopyPassword;
    private bool _loading;
    private bool _serviceWorking;

    /// <summary>The language the window runs in; another one applies from the next start.</summary>
    private string _startLanguage = "";

    /// <summary>After Save, with the settings saved.</summary>
    public event EventHandler<AppSettings>? Saved;

    /// <summary>After a whole configuration was imported, with its settings.</summary>
    public event EventHandler<AppSettings>? Imported;

    /// <summary>After the service was installed, removed, started or stopped.</summary>
    public event EventHandler? ServiceChanged;

    /// <summary>Whether the service is running a backup now: stopping it would cancel that.</summary>
    public Func<bool> ServiceBusy { get; set; } = () => false;

    /// <summary>Whether any backup runs now: an import then waits.</summary>
    public Func<bool> BackupBusy { get; set; } = () => false;

    public SettingsView()
    {
        InitializeComponent();

        ThemeBox.ItemsSource = new[]
        {
            new Choice<AppTheme>(Strings.Theme_System, AppTheme.System),
            new Choice<AppTheme>(Strings.Theme_Light, AppTheme.Light),
            new Choice<AppTheme>(Strings.Theme_Dark, AppTheme.Dark),
        };
        AccentBox.ItemsSource = Enum.GetValues<AppAccent>()
            .Select(a => new Choice<AppAccent>(AccentLabel(a), a, Swatch: Swatch(a))).ToArray();
        SecurityBox.ItemsSource = new[]
        {
            new Choice<SmtpSecurity>(Strings.Security_Auto, SmtpSecurity.Auto, Strings.Tip_SecurityAuto),
            new Choice<SmtpSecurity>(Strings.Security_Ssl, SmtpSecurity.SslOnConnect),
            new Choice<SmtpSecurity>(Strings.Security_StartTls, SmtpSecurity.StartTls),
            new Choice<SmtpSecurity>(Strings.Security_None, SmtpSecurity.None),
        };
        Tips.ForItems(SecurityBox);

        // The week as the user's calendar starts it.
        var names = CultureInfo.CurrentUICulture.DateTimeFormat;
        // The seven days are rotated from the culture's first day. For example, with Monday (1)
        // first, i = 6 gives (1 + 6) % 7 = 0, which is Sunday, so Sunday comes last.
        WeeklyDayBox.ItemsSource = Enumerable.Range(0, 7)
            .Select(i => (DayOfWeek)(((int)names.FirstDayOfWeek + i) % 7))
            .Select(d => new Choice<DayOfWeek>(names.GetDayName(d), d)).ToArray();

        foreach (var variable in EmailSubject.Variables)
        {
            var token = EmailSubject.Token(variable);
            var item = new MenuItem
            {
                Header = token + "  " + (Strings.ResourceManager.GetString("SubjectVar_" + variable, Strings.Culture) ?? variable),
            };
            item.Click += (_, _) => InsertIntoSubject(token);
            VariableMenu.Items.Add(item);
        }

        // handledEventsToo lets Edited see events that a child control has already marked as
        // handled. Without it, some edits would never enable Save. SelectionChanged and
        // TextChanged bubble up from every box inside this view.
        AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);

        // The service may have changed outside the window since the tab was last shown.
        IsVisibleChanged += (_, _) =>
        {
            // _paths is null until Initialize has run.
            if (IsVisible && _paths is not null) ShowService();
        };
    }

    public void Initialize(SettingsStore settings, TaskStore tasks, SelvaFenDatabase database, SelvaFenPaths paths)
    {
        _store = settings;
        _tasks = tasks;
        _database = database;
        _paths = paths;

        var loaded = settings.Load();
        _startLanguage = loaded.Language;
        Load(loaded);
        ShowService();
    }

    /// <summary>Whether the form holds edits not saved yet, the appearance tried out included.</summary>
    public bool HasChanges =>
        _paths is not null
        && (Text(Form(protect: false)) != _savedText
            || EmailPasswordBox.Password.Length > 0
            || ConfigCopyPasswordBox.Password.Length > 0
            || AgentChanged);

    /// <summary>Whether the agent's autostart box differs from the autostart as found.</summary>
    private bool AgentChanged => _agentSaved is { } on && (AgentAutoStartBox.IsChecked == true) != on;

    // ---- form ------------------------------------------------------------

    private void Load(AppSettings settings)
    {
        // While _loading is set, Edited and Appearance_Changed ignore the changes that Load itself
        // makes to the controls.
        _loading = true;
        // Set first, so that every HasChanges check from here on compares the form with these
        // settings.
        _savedText = Text(settings);

        var languages = new List<Choice<string>>
        {
            new(Strings.Language_Auto, ""),
            new(CultureInfo.GetCultureInfo("en").NativeName, "en"),
        };
        // A language saved by another version stays selectable, so opening the page does not change it.
        if (languages.All(l => l.Value != settings.Language))
        {
            // A culture name .NET does not know is not added. The selection below then falls back
            // to the first entry.
            try { languages.Add(new(CultureInfo.GetCultureInfo(settings.Language).NativeName, settings.Language)); }
            catch (CultureNotFoundException) { }
        }
        LanguageBox.ItemsSource = languages;
        LanguageBox.SelectedItem = languages.FirstOrDefault(l => l.Value == settings.Language) ?? languages[0];
        Select(ThemeBox, settings.Theme);
        Select(AccentBox, settings.Accent);

        var mail = settings.Email;
        EmailEnabledBox.IsChecked = mail.Enabled;
        FromBox.Text = mail.From;
        FromNameBox.Text = mail.FromName;
        ToBox.Text = mail.To;
        HostBox.Text = mail.Host;
        // Written in the current culture, and Number reads it back in the same culture.
        PortBox.Text = mail.Port.ToString(CultureInfo.CurrentCulture);
        Select(SecurityBox, mail.Security);
        UserBox.Text = mail.UserName;
        // A saved password is never shown. The empty box only says whether one is kept.
        EmailPasswordBox.Password = "";
        EmailPasswordBox.HasSavedPassword = mail.ProtectedPassword.Length > 0;
        PasswordKeepText.Visibility = mail.ProtectedPassword.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SubjectBox.Text = mail.Subject;
        DailyDigestBox.IsChecked = mail.DailyDigest;
        DailyTimePicker.Value = mail.DailyDigestTime;
        WeeklyDigestBox.IsChecked = mail.WeeklyDigest;
        Select(WeeklyDayBox, mail.WeeklyDigestDay);
        WeeklyTimePicker.Value = mail.WeeklyDigestTime;
        // The summary describes the saved mail settings, not what the form holds now.
        EmailSummaryText.Text = mail.CanSend ? string.Format(Strings.Settings_EmailSummaryOn, mail.To) : Strings.Settings_EmailSummaryOff;

        HistoryDaysBox.Text = settings.HistoryDays.ToString(CultureInfo.CurrentCulture);
        CheckUpdatesBox.IsChecked = settings.CheckForUpdates;

        // Null hides the whole agent panel, and AgentChanged then stays false.
        _agentSaved = AgentControl.IsOn();
        AgentPanel.Visibility = _agentSaved is null ? Visibility.Collapsed : Visibility.Visible;
        AgentAutoStartBox.IsChecked = _agentSaved == true;

        ConfigCopyBox.IsChecked = settings.SaveConfigToDestinations;
        ConfigCopyHistoryBox.IsChecked = settings.SaveConfigWithHistory;
        _removeConfigCopyPassword = false;
        ConfigCopyPasswordBox.Password = "";
        var copyPassword = settings.ConfigCopyProtectedPassword.Length > 0;
        ConfigCopyPasswordBox.HasSavedPassword = copyPassword;
        ConfigCopyKeepText.Visibility = copyPassword ? Visibility.Visible : Visibility.Collapsed;
        ConfigCopyRemovedText.Visibility = Visibility.Collapsed;
        RemovePasswordButton.IsEnabled = copyPassword;
        // The panel follows the checkbox, as ConfigCopy_Click keeps it doing while the user edits.
        ConfigCopyPanel.IsEnabled = settings.SaveConfigToDestinations;

        ShowSubjectPreview();
        RestartHint.Visibility = settings.Language == _startLanguage ? Visibility.Collapsed : Visibility.Visible;
        // Cleared before UpdateButtons, which relies on Edited being live again.
        _loading = false;
        UpdateButtons();
    }

    /// <summary>The saved settings with the form's values in them. The passwords follow the form only when
    /// <paramref name="protect"/>, a typed one then protected for this user; comparing leaves them as saved. A
    /// number that cannot be read is -1.</summary>
    private AppSettings Form(bool protect)
    {
        // A fresh copy made from the saved JSON text each time, so the form's values never change
        // the settings held as saved. With protect false the two passwords stay exactly as saved,
        // so comparing the text shows only real edits.
        var settings = JsonSerializer.Deserialize<AppSettings>(_savedText, JsonOptions)!;
        Apply(settings, protect);
        return settings;
    }

    private void Apply(AppSettings settings, bool protect)
    {
        settings.Language = Selected<string>(LanguageBox);
        settings.Theme = Selected<AppTheme>(ThemeBox);
        settings.Accent = Selected<AppAccent>(AccentBox);

        var mail = settings.Email;
        mail.Enabled = EmailEnabledBox.IsChecked == true;
        mail.From = FromBox.Text.Trim();
        mail.FromName = FromNameBox.Text.Trim();
        mail.To = ToBox.Text.Trim();
        mail.Host = HostBox.Text.Trim();
        mail.Port = Number(PortBox);
        mail.Security = Selected<SmtpSecurity>(SecurityBox);
        mail.UserName = UserBox.Text.Trim();
        // Without a user the server is not logged on to, and a password kept would belong to nobody.
        if (protect && mail.UserName.Length == 0) mail.ProtectedPassword = "";
        else if (protect && EmailPasswordBox.Password.Length > 0) mail.ProtectedPassword = SecretProtector.Protect(EmailPasswordBox.Password);
        mail.Subject = SubjectBox.Text.Trim();
        mail.DailyDigest = DailyDigestBox.IsChecked == true;
        mail.DailyDigestTime = DailyTimePicker.Value;
        mail.WeeklyDigest = WeeklyDigestBox.IsChecked == true;
        mail.WeeklyDigestDay = Selected<DayOfWeek>(WeeklyDayBox);
        mail.WeeklyDigestTime = WeeklyTimePicker.Value;

        settings.HistoryDays = Number(HistoryDaysBox);
        settings.CheckForUpdates = CheckUpdatesBox.IsChecked == true;
        settings.SaveConfigToDestinations = ConfigCopyBox.IsChecked == true;
        settings.SaveConfigWithHistory = ConfigCopyHistoryBox.IsChecked == true;
        // The removal runs before a newly typed password, so "remove, then type a new one" keeps
        // the new one.
        if (_removeConfigCopyPassword) settings.ConfigCopyProtectedPassword = "";
        if (protect && ConfigCopyPasswordBox.Password.Length > 0)
            settings.ConfigCopyProtectedPassword = SecretProtector.Protect(ConfigCopyPasswordBox.Password);
    }

    /// <summary>What keeps the form from being saved, or null.</summary>
    private string? Problem()
    {
        // An unreadable box reads as -1 and fails here. For example, "abc" or an empty port gives
        // -1, which is below 1.
        if (Number(PortBox) is < 1 or > 65535) return string.Format(Strings.Settings_ErrPort, 1, 65535);
        if (Number(HistoryDaysBox) is < 0 or > MaxHistoryDays) return string.Format(Strings.Settings_ErrHistoryDays, 0, MaxHistoryDays);
        // The mail fields are checked only while mail is on, and without protecting anything.
        return EmailEnabledBox.IsChecked == true ? MailProblem(Form(protect: false).Email) : null;
    }

    /// <summary>Why no mail can be sent with these settings, or null.</summary>
    private static string? MailProblem(EmailSettings mail)
    {
        if (string.IsNullOrWhiteSpace(mail.Host) || string.IsNullOrWhiteSpace(mail.From) || string.IsNullOrWhiteSpace(mail.To))
            return Strings.Settings_ErrIncomplete;
        if (mail.Port is < 1 or > 65535) return string.Format(Strings.Settings_ErrPort, 1, 65535);
        return EmailSender.FirstInvalidAddress(mail.From, mail.To) is { } wrong ? string.Format(Strings.Settings_ErrAddress, wrong) : null;
    }

    private void Edited(object sender, RoutedEventArgs e)
    {
        if (_loading || _paths is null) return;
        SaveStatusText.Visibility = Visibility.Collapsed;
        UpdateButtons();
    }

    private void UpdateButtons() => SaveButton.IsEnabled = RevertButton.IsEnabled = HasChanges;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Problem() is { } problem)
        {
            ShowStatus(SaveStatusText, problem, RunStatus.Failed);
            return;
        }

        AppSettings settings;
        try
        {
            // Read again, so what was saved meanwhile outside this page (a skipped update) is kept.
            settings = _store.Load();
            Apply(settings, protect: true);
            _store.Save(settings);
            DigestLog.For(_paths).Align(settings.Email, DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            ShowStatus(SaveStatusText, ex.Message, RunStatus.Failed);
            return;
        }

        // Applied only after the settings file was written. A failure here is reported but does
        // not undo the save.
        var agentError = AgentChanged ? AgentControl.Apply(AgentAutoStartBox.IsChecked == true) : null;

        // Reloading clears both password boxes, resets _savedText and reads the autostart again,
        // so HasChanges is false afterwards.
        Load(settings);
        if (agentError is not null) ShowStatus(SaveStatusText, string.Format(Strings.Settings_AgentFailed, agentError), RunStatus.Failed);
        else ShowStatus(SaveStatusText, Strings.Settings_Saved, RunStatus.Success);
        Saved?.Invoke(this, settings);
    }

    private void Revert_Click(object sender, RoutedEventArgs e)
    {
        var settings = _store.Load();
        Load(settings);
        // The theme may have been tried out without saving, so the saved one is applied again.
        App.ApplyTheme(settings.Theme, settings.Accent);
        SaveStatusText.Visibility = Visibility.Collapsed;
    }

    // ---- appearance --------------------------------------------------------

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedItem is Choice<string> language)
            RestartHint.Visibility = language.Value == _startLanguage ? Visibility.Collapsed : Visibility.Visible;
    }

    // Tried out at once; Revert, or closing without saving, takes it back at the next start.
    private void Appearance_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null checks cover the moments when a box has no selection. The _loading check stops
        // Load from applying a theme before both boxes hold the saved values.
        if (!_loading && ThemeBox.SelectedItem is not null && AccentBox.SelectedItem is not null)
            App.ApplyTheme(Selected<AppTheme>(ThemeBox), Selected<AppAccent>(AccentBox));
    }

    private static string AccentLabel(AppAccent accent) => accent switch
    {
        AppAccent.Blue => Strings.Accent_Blue,
        AppAccent.Teal => Strings.Accent_Teal,
        AppAccent.Green => Strings.Accent_Green,
        AppAccent.Purple => Strings.Accent_Purple,
        AppAccent.Pink => Strings.Accent_Pink,
        AppAccent.Red => Strings.Accent_Red,
        AppAccent.Orange => Strings.Accent_Orange,
        AppAccent.Slate => Strings.Accent_Graphite,
        _ => Strings.Accent_System,
    };

    private static Brush Swatch(AppAccent accent)
    {
        var brush = new SolidColorBrush(AccentPalette.Swatch(accent));
        // A frozen brush can no longer change, so one instance can be shared by the item and its
        // template, and WPF does not track it for changes.
        brush.Freeze();
        return brush;
    }

    // ---- e-mail ------------------------------------------------------------

    private void Subject_Changed(object sender, TextChangedEventArgs e) => ShowSubjectPreview();

    /// <summary>The subject a report would have, with a sample run's values.</summary>
    private void ShowSubjectPreview() => SubjectPreviewText.Text = string.Format(Strings.Settings_SubjectPreview,
        EmailSubject.Build(SubjectBox.Text, SubjectValues.Sample(DateTime.UtcNow)));

    private void InsertVariable_Click(object sender, RoutedEventArgs e)
    {
        VariableMenu.PlacementTarget = InsertVariableButton;
        VariableMenu.Placement = PlacementMode.Bottom;
        VariableMenu.IsOpen = true;
    }

    /// <summary>Puts the placeholder where the cursor is, in place of any selected text.</summary>
    private void InsertIntoSubject(string token)
    {
        var at = SubjectBox.SelectionStart;
        // Setting SelectedText replaces any selection. The caret is then moved to just after the
        // inserted placeholder.
        SubjectBox.SelectedText = token;
        SubjectBox.Select(at + token.Length, 0);
        SubjectBox.Focus();
    }

    // The test mails go out with what the form says now, saved or not.
    private async void SendTest_Click(object sender, RoutedEventArgs e)
    {
        await SendTestAsync(SendTestButton, EmailTestText, mail => new EmailSender(mail).SendTestAsync(CancellationToken.None),
            Strings.Settings_TestOk, Strings.Settings_TestFailed);
    }

    // The daily digest, unless only the weekly one is on.
    private async void SendDigestTest_Click(object sender, RoutedEventArgs e)
    {
        // Daily unless only weekly is checked. With both or neither checked, daily is sent.
        var kind = DailyDigestBox.IsChecked != true && WeeklyDigestBox.IsChecked == true ? DigestKind.Weekly : DigestKind.Daily;
        // The lambda below runs on a pool thread. It uses these locals, and the task list is
        // loaded there too.
        var (tasks, database) = (_tasks, _database);
        await SendTestAsync(SendDigestTestButton, DigestTestText,
            mail => DigestNotifier.SendTestAsync(mail, database, tasks.Load(), kind, CancellationToken.None),
            Strings.Settings_DigestSent, Strings.Settings_DigestFailed);
    }

    private async Task SendTestAsync(Button button, TextBlock result, Func<EmailSettings, Task> send, string ok, string failed)
    {
        EmailSettings mail;
        try
        {
            // protect true, so a password just typed is used for the test. Protecting it can
            // throw, and that is reported as a failed test.
            mail = Form(protect: true).Email;
        }
        catch (CryptographicException ex)
        {
            ShowStatus(result, string.Format(failed, ex.Message), RunStatus.Failed);
            return;
        }
        if (MailProblem(mail) is { } problem)
        {
            ShowStatus(result, problem, RunStatus.Failed);
            return;
        }

        button.IsEnabled = false;
        ShowStatus(result, Strings.Settings_TestSending, RunStatus.None);
        try
        {
            // Task.Run accepts a function that returns a Task and waits for that inner task.
            // Sending stays off the dispatcher thread.
            await Task.Run(() => send(mail));
            ShowStatus(result, ok, RunStatus.Success);
        }
        catch (Exception ex)
        {
            // Whatever the server or the network said is what the user needs to see.
            ShowStatus(result, string.Format(failed, ex.Message), RunStatus.Failed);
        }
        finally
        {
            // Runs on success and on failure, so the button never stays disabled.
            button.IsEnabled = true;
        }
    }

    // ---- service -----------------------------------------------------------

    /// <summary>The service program shipped beside this one.</summary>
    private static string ServiceExe => Path.Combine(AppContext.BaseDirectory, "SelvaFenService.exe");

    /// <summary>The service as Windows has it, and what can be done with it now. A window on a test data folder
    /// leaves the service alone: it serves the default folder.</summary>
    private void ShowService()
    {
        // Nothing is queried for a test folder, and all service buttons stay hidden.
        if (!_paths.IsDefault)
        {
            ServiceStateText.Text = string.Format(Strings.Settings_ServiceTestFolder, _paths.Folder);
            ServiceButtons.Visibility = ServiceProgramText.Visibility = ServiceNoteText.Visibility = Visibility.Collapsed;
            return;
        }

        var details = WindowsService.Details();
        var state = details.State switch
        {
            ServiceState.Running => Strings.ServiceState_Running,
            ServiceState.Starting => Strings.ServiceState_Starting,
            ServiceState.Stopping => Strings.ServiceState_Stopping,
            ServiceState.Stopped => Strings.ServiceState_Stopped,
            _ => Strings.ServiceState_NotInstalled,
        };
        // Any other start mode shows the state alone.
        var mode = details.StartMode switch
        {
            "Automatic" => Strings.ServiceStart_Automatic,
            "AutomaticDelayed" => Strings.ServiceStart_AutomaticDelayed,
            "Manual" => Strings.ServiceStart_Manual,
            "Disabled" => Strings.ServiceStart_Disabled,
            _ => null,
        };
        ServiceStateText.Text = mode is null ? state : state + " · " + mode;

        ServiceProgramText.Text = details.ExePath is { } path ? string.Format(Strings.Settings_ServiceProgram, path) : "";
        ServiceProgramText.Visibility = details.ExePath is null ? Visibility.Collapsed : Visibility.Visible;

        var here = File.Exists(ServiceExe);
        // A missing program beside this one takes precedence. Otherwise a note appears only when
        // Windows runs a service program from another path, compared ignoring case.
        var note = !here ? string.Format(Strings.Settings_ServiceNoExe, ServiceExe)
            : details.ExePath is { } installed && !installed.Equals(ServiceExe, StringComparison.OrdinalIgnoreCase)
                ? Strings.Settings_ServiceOtherCopy
                : null;
        ServiceNoteText.Text = note ?? "";
        ServiceNoteText.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        Format.SetStatusText(ServiceNoteText, RunStatus.Warning);

        var idle = !_serviceWorking;
        ServiceButtons.Visibility = Visibility.Visible;
        // Install needs the program beside this one and no service installed yet.
        InstallServiceButton.IsEnabled = idle && here && details.State == ServiceState.NotInstalled;
        UninstallServiceButton.IsEnabled = idle && details.State != ServiceState.NotInstalled;
        StartServiceButton.IsEnabled = idle && details.State == ServiceState.Stopped;
        // The "is ... or ..." pattern binds tighter than &&, so this reads as idle && (Running or
        // Starting).
        StopServiceButton.IsEnabled = idle && details.State is ServiceState.Running or ServiceState.Starting;
        RestartServiceButton.IsEnabled = idle && details.State == ServiceState.Running;
    }

    private async void InstallService_Click(object sender, RoutedEventArgs e) =>
        await RunServiceAsync(() => WindowsService.Install(ServiceExe), Strings.Service_DoneInstalled);

    private async void UninstallService_Click(object sender, RoutedEventArgs e)
    {
        // Short-circuit: the question about a running backup is asked only after the uninstall was
        // confirmed.
        if (Confirmed(Strings.Service_UninstallConfirm) && StopConfirmed())
            await RunServiceAsync(WindowsService.Uninstall, Strings.Service_DoneUninstalled);
    }

    private async void StartService_Click(object sender, RoutedEventArgs e) =>
        await RunServiceAsync(WindowsService.Start, Strings.Service_DoneStarted);

    private async void StopService_Click(object sender, RoutedEventArgs e)
    {
        if (StopConfirmed()) await RunServiceAsync(WindowsService.Stop, Strings.Service_DoneStopped);
    }

    private async void RestartService_Click(object sender, RoutedEventArgs e)
    {
        if (StopConfirmed()) await RunServiceAsync(WindowsService.Restart, Strings.Service_DoneRestarted);
    }

    /// <summary>Stopping the service while it runs a backup cancels that backup; the user says so first.</summary>
    private bool StopConfirmed() => !ServiceBusy() || Confirmed(Strings.Service_StopBusyConfirm);

    private bool Confirmed(string question) =>
        MessageDialog.Show(Window.GetWindow(this), question, "SelvaFen", MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>Off the dispatcher thread: the control manager waits up to half a minute for the service.</summary>
    private async Task RunServiceAsync(Func<string?> action, string done)
    {
        _serviceWorking = true;
        // With _serviceWorking set, ShowService disables every service button until the action
        // returns.
        ShowService();
        ShowStatus(ServiceResultText, Strings.Service_Working, RunStatus.None);

        // The action returns null on success, or the error text to show.
        var error = await Task.Run(action);

        _serviceWorking = false;
        if (error is null) ShowStatus(ServiceResultText, done, RunStatus.Success);
        else ShowStatus(ServiceResultText, string.Format(Strings.Service_Failed, error), RunStatus.Failed);
        ShowService();
        // Raised after a failure as well, since the service state may have changed anyway.
        ServiceChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- configuration copy ------------------------------------------------

    private void ConfigCopy_Click(object sender, RoutedEventArgs e) =>
        ConfigCopyPanel.IsEnabled = ConfigCopyBox.IsChecked == true;

    // Taken off when the settings are saved.
    private void RemovePassword_Click(object sender, RoutedEventArgs e)
    {
        // Only a flag until Save: Apply clears the stored password, and Revert undoes it by
        // reloading.
        _removeConfigCopyPassword = true;
        ConfigCopyPasswordBox.Password = "";
        ConfigCopyPasswordBox.HasSavedPassword = false;
        ConfigCopyKeepText.Visibility = Visibility.Collapsed;
        ConfigCopyRemovedText.Visibility = Visibility.Visible;
        RemovePasswordButton.IsEnabled = false;
        UpdateButtons();
    }

    // ---- export and import -------------------------------------------------

    private static string FileFilter =>
        $"{Strings.Transfer_FileType} (*{ConfigTransfer.Extension})|*{ConfigTransfer.Extension}";

    /// <summary>The saved tasks and settings, and the history when asked, into one file.</summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var ask = new ExportWindow { Owner = owner };
        if (ask.ShowDialog() != true) return;

        var dialog = new SaveFileDialog
        {
            Title = Strings.Export_Title,
            Filter = FileFilter,
            DefaultExt = ConfigTransfer.Extension,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "SelvaFen " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(owner) != true) return;

        var file = dialog.FileName;
        var password = ask.Password ?? "";
        // A null database means the export carries no history.
        var history = ask.IncludeHistory ? _database : null;
        // Three parts, major.minor.build. For example, 2.4.1.
        var version = UpdateChecker.CurrentVersion.ToString(3);

        SetTransferring(true);
        ShowStatus(TransferStatusText, Strings.Transfer_Exporting, RunStatus.None);
        try
        {
            // Both loads sit inside the try, so a failure to read the current files is reported
            // like a failed export.
            var tasks = _tasks.Load();
            var settings = _store.Load();
            await Task.Run(() => ConfigTransfer.Export(file, tasks, settings, history, password, version));
            ShowStatus(TransferStatusText, string.Format(Strings.Transfer_Exported, file), RunStatus.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or SqliteException or CryptographicException)
        {
            ShowStatus(TransferStatusText, string.Format(Strings.Transfer_ExportFailed, ex.Message), RunStatus.Failed);
        }
        finally
        {
            SetTransferring(false);
        }
    }

    /// <summary>A whole configuration in place of this one: the current one is put aside first
    /// (ConfigTransfer.Apply), then the window reloads everything.</summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Checked here and again after the import window closes, since a backup may start while
        // the dialogs are open.
        if (BackupBusy())
        {
            MessageDialog.Show(owner, Strings.Transfer_ErrBusy, Strings.Import_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = Strings.Import_Title,
            Filter = FileFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(owner) != true) return;

        var file = dialog.FileName;
        ConfigManifest manifest;
        int current;
        try
        {
            manifest = ConfigTransfer.ReadManifest(file);
            current = _tasks.Load().Count;
        }
        catch (Exception ex) when (ImportProblem(ex, Strings.Import_ErrSingleTask) is { } problem)
        {
            Warn(problem);
            return;
        }

        // The current configuration is put aside in a folder inside the data folder before
        // anything is replaced.
        var importer = new ImportWindow(file, manifest, current, Path.Combine(_paths.Folder, ConfigTransfer.SafetyFolderName))
        {
            Owner = owner,
        };
        // No Result means the user cancelled. Nothing has been changed.
        if (importer.ShowDialog() != true || importer.Result is not { } config) return;

        // A backup may have started while the window was open.
        if (BackupBusy())
        {
            Warn(Strings.Transfer_ErrBusy);
            return;
        }

        var includeHistory = importer.IncludeHistory;
        ImportResult? result;
        SetTransferring(true);
        ShowStatus(TransferStatusText, Strings.Transfer_Importing, RunStatus.None);
        try
        {
            // Returns null when the run lock could not be taken. That case is handled after the
            // finally.
            result = await Task.Run(() => ConfigTransfer.Apply(file, config, includeHistory, _paths, _database));
        }
        catch (ConfigFileException ex)
        {
            // OldHistory gets its own message. Other file errors show their text.
            ShowStatus(TransferStatusText, ex.OldHistory ? Strings.Import_ErrOldHistory
                : string.Format(Strings.Transfer_ImportFailed, ex.Message), RunStatus.Failed);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or SqliteException)
        {
            ShowStatus(TransferStatusText, string.Format(Strings.Transfer_ImportFailed, ex.Message), RunStatus.Failed);
            return;
        }
        finally
        {
            // Runs before each return in the catches above, so the buttons are always enabled
            // again.
            SetTransferring(false);
        }

        // The run lock was taken: a backup started after all.
        if (result is null)
        {
            ShowStatus(TransferStatusText, Strings.Transfer_ErrBusy, RunStatus.Failed);
            return;
        }

        // ConfigTransfer.Apply wrote new settings, so they are read from the store rather than
        // taken from the form.
        var settings = _store.Load();
        Load(settings);
        App.ApplyTheme(settings.Theme, settings.Accent);
        ShowStatus(TransferStatusText, Strings.Transfer_Imported, RunStatus.Success);
        Imported?.Invoke(this, settings);
        // The report is shown after the form and theme are updated, so the window behind it
        // already shows the imported settings.
        MessageDialog.Show(owner, ImportReport(result, config), Strings.Import_Title, MessageBoxButton.OK, MessageBoxImage.Information);

        void Warn(string text) =>
            MessageDialog.Show(owner, text, Strings.Import_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>What to tell the user when an export file cannot be read, or null for an exception that is not about
    /// the file; <paramref name="otherKind"/> tells of an export of the other kind. The window's task import says
    /// the same (MainWindow.ImportTask_Click).</summary>
    internal static string? ImportProblem(Exception ex, string otherKind) => ex switch
    {
        ConfigFileException { NewerVersion: true } => Strings.Import_ErrNewer,
        ConfigFileException { OtherKind: true } => otherKind,
        ConfigFileException or InvalidDataException or JsonException => Strings.Import_ErrDamaged,
        IOException or UnauthorizedAccessException => string.Format(Strings.Import_ErrFile, ex.Message),
        _ => null,
    };

    /// <summary>Where the previous configuration went, and what the user has to look at now: paths this
    /// computer does not have, and passwords the file did not bring.</summary>
    private static string ImportReport(ImportResult result, ImportedConfig config)
    {
        // The safety folder always heads the report, even when nothing else needs attention.
        var lines = new List<string> { Strings.Transfer_Imported, "", string.Format(Strings.Import_ReportSafety, result.SafetyFolder) };

        if (result.MissingPaths.Count > 0)
        {
            lines.Add("");
            lines.Add("• " + Strings.Import_ReportPaths);
            // At most 15 paths are listed, and the rest are counted. For example, 20 missing paths
            // give 15 lines and then "5 more".
            lines.AddRange(result.MissingPaths.Take(15).Select(m => $"    {m.Task}: {m.Path}"));
            if (result.MissingPaths.Count > 15)
                lines.Add("    " + string.Format(Strings.Import_ReportMore, result.MissingPaths.Count - 15));
        }

        var passwords = new List<string>();
        if (config.EmailPasswordMissing) passwords.Add(Strings.Import_ReportEmailPassword);
        if (config.NetworkPasswordsMissing.Count > 0)
            passwords.Add(string.Format(Strings.Import_ReportNetworkPassword, string.Join(", ", config.NetworkPasswordsMissing)));
        if (config.BitLockerPasswordsMissing.Count > 0)
            passwords.Add(string.Format(Strings.Import_ReportBitLockerPassword, string.Join(", ", config.BitLockerPasswordsMissing)));
        if (config.ConfigCopyPasswordMissing) passwords.Add(Strings.Import_ReportConfigCopyPassword);
        if (passwords.Count > 0)
        {
            lines.Add("");
            lines.Add("• " + Strings.Import_ReportPasswords);
            lines.AddRange(passwords.Select(p => "    " + p));
        }

        return string.Join(Environment.NewLine, lines);
    }

    private void SetTransferring(bool busy) => ExportButton.IsEnabled = ImportButton.IsEnabled = !busy;

    // ---- helpers -----------------------------------------------------------

    private static void ShowStatus(TextBlock block, string text, RunStatus tone)
    {
        block.Text = text;
        block.Visibility = Visibility.Visible;
        Format.SetStatusText(block, tone);
    }

    /// <summary>
    /// -1 for empty, non-numeric or overflowing text. Every range check above rejects -1.
    /// </summary>
    private static int Number(TextBox box) =>
        int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) ? value : -1;

    /// <summary>
    /// Throws when nothing is selected or the items are of another type. Callers rely on each box
    /// holding a selection.
    /// </summary>
    private static T Selected<T>(ComboBox box) => ((Choice<T>)box.SelectedItem).Value;

    /// <summary>
    /// A value not in the list selects the first item, as with an enum value from a newer file. An
    /// empty list throws.
    /// </summary>
    private static void Select<T>(ComboBox box, T value) =>
        box.SelectedItem = ((IEnumerable<Choice<T>>)box.ItemsSource).FirstOrDefault(c => EqualityComparer<T>.Default.Equals(c.Value, value))
            ?? ((IEnumerable<Choice<T>>)box.ItemsSource).First();

    private static string Text(AppSettings settings) => JsonSerializer.Serialize(settings, JsonOptions);

    private sealed record Choice<T>(string Label, T Value, string? Tip = null, Brush? Swatch = null)
    {
        public override string ToString() => Label;
    }
}
