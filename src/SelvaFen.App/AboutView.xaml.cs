using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using SelvaFen.App.Resources;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;
using SelvaFen.Core.Updates;
using Microsoft.Win32;

using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace SelvaFen.App;

/// <summary>
/// Always-reachable About screen: app identity, the update flow, how to get
/// help, where the data lives, and a system summary that reads from where
/// each value lives (OS registry, the binary, the service) rather than
/// assembling its own map.
/// </summary>
public partial class AboutView : UserControl
{
    const string KofiUrl = "https://ko-fi.com/galbevik";

    // What makes the columns swap: at or above TwoColumnsMinWidth the page
    // splits; below it the sections stack, and the stack stops stretching
    // past OneColumnMaxWidth (a wide screen gets a narrow, readable list).
    // The split grid keeps growing, but only to TwoColumnsMaxWidth:
    // stretching columns with no upper bound just widens the cell padding
    // and scatters the two columns with dead space between them.
    const double TwoColumnsMinWidth = 1300;
    const double OneColumnMaxWidth = 820;
    const double ColumnGap = 16;        // the stack's horizontal margin once split
    /// <summary>
    /// 820 × 2 + 16 = 1656.
    /// </summary>
    const double TwoColumnsMaxWidth = 1656; // two columns of ~820px, plus the gap

    readonly DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    SettingsStore? _settings;
    Func<bool> _isBusy = () => false;
    UpdateOffer? _offer;
    CancellationTokenSource? _work; // owns the check or the install, whichever runs now

    public AboutView()
    {
        InitializeComponent();

        var assembly = typeof(AboutView).Assembly;
        // Three parts (major.minor.build); an assembly without a version shows an empty text.
        var version = assembly.GetName().Version is { } v ? v.ToString(3) : "";
        VersionText.Text = string.Format(Strings.Header_Version, version);
        CopyrightText.Text = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
        SysVersion.Text = version;
        SysWindows.Text = WindowsVersion();
        // The ".NET " prefix is dropped because the label beside it already names .NET.
        SysDotNet.Text = RuntimeInformation.FrameworkDescription.Replace(".NET ", "", StringComparison.Ordinal);
        SysData.Text = AppPaths.Data.Folder;
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            CopiedText.Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>MainWindow fills this in; About reads everything else live.</summary>
    public void Refresh(string serviceStatus) => SysService.Text = serviceStatus;

    /// <summary>
    /// Wires the updater. A copy without an update channel keeps the check
    /// button disabled and says so in the status line.
    /// </summary>
    public void InitializeUpdates(SettingsStore settings, Func<bool> isBusy)
    {
        _settings = settings;
        _isBusy = isBusy;
        var available = UpdateChecker.Official() is not null;
        UpdateStatus.Text = available ? "" : Strings.About_UpdatesNotAvailable;
        UpdateStatus.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        CheckButton.IsEnabled = available;
    }

    void Check_Click(object sender, RoutedEventArgs e) => _ = CheckNowAsync();

    public event EventHandler? UpdateStateChanged;

    /// <summary>
    /// The user asked, so we report whatever happens.
    /// </summary>
    public async Task CheckNowAsync()
    {
        var checker = UpdateChecker.Official();
        // Also does nothing while an install holds _work, whoever calls it.
        if (checker is null || _work is not null) return;

        CheckButton.IsEnabled = false;
        OfferPanel.Visibility = Visibility.Collapsed;
        ShowUpdateStatus(Strings.About_UpdateChecking, RunStatus.None);
        try
        {
            // No skipped version is passed: a check the user asked for also shows a skipped
            // version, and ShowOffer marks it with the hint.
            _offer = await checker.CheckAsync(null, CancellationToken.None);
            ShowOffer();
            // Recording the answer is what keeps the banner from reappearing
            // with the same text a day later after nothing happened.
            var state = UpdateSchedule.Checked(_offer, DateTime.UtcNow);
            // Settings are loaded fresh so that a skip made since the view opened counts; with no
            // settings wired, null is passed.
            UpdateSchedule.ForgetStaleOffer(state, UpdateChecker.CurrentVersion, _settings?.Load().SkippedUpdateVersion);
            UpdateSchedule.Write(state);
            // Raised after the write, so listeners that read the schedule see this answer.
            UpdateStateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (UpdateException ex)
        {
            ShowUpdateStatus(string.Format(Strings.About_UpdateCheckFailed, ProblemText(ex)), RunStatus.Failed);
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    void ShowUpdateStatus(string text, RunStatus status)
    {
        UpdateStatus.Text = text;
        UpdateStatus.Visibility = Visibility.Visible;
        Format.SetStatusText(UpdateStatus, status);
    }

    void ShowOffer()
    {
        var current = UpdateChecker.CurrentVersion.ToString();
        if (_offer is not { } offer)
        {
            ShowUpdateStatus(string.Format(Strings.About_UpdateLatest, current), RunStatus.Success);
            return;
        }

        var manifest = offer.Manifest;
        // The manifest date is parsed invariantly and shown in the user's short date format; a
        // date that does not parse is shown as written.
        var date = DateTime.TryParse(manifest.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d", CultureInfo.CurrentCulture)
            : manifest.Date;
        ShowUpdateStatus(string.Format(Strings.About_UpdateOffer, offer.Version, date, current), RunStatus.None);
        // Stays semi-bold until Skip or EndInstall sets it back.
        UpdateStatus.FontWeight = FontWeights.SemiBold;
        OfferNotes.Text = manifest.NotesFor(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        OfferImportant.Visibility = manifest.Important ? Visibility.Visible : Visibility.Collapsed;
        // An important version cannot be skipped.
        SkipButton.Visibility = manifest.Important ? Visibility.Collapsed : Visibility.Visible;
        // Compared as the version's string form, the same form Skip_Click stores.
        var skipped = !manifest.Important && _settings?.Load().SkippedUpdateVersion == offer.Version.ToString();
        OfferSkippedHint.Visibility = skipped ? Visibility.Visible : Visibility.Collapsed;
        OfferPanel.Visibility = Visibility.Visible;
    }

    void Skip_Click(object sender, RoutedEventArgs e)
    {
        if (_offer is not { } offer || _settings is null) return;
        var settings = _settings.Load();
        settings.SkippedUpdateVersion = offer.Version.ToString();
        _settings.Save(settings);
        var state = UpdateSchedule.Read();
        // Written only when ForgetStaleOffer reports a change.
        if (UpdateSchedule.ForgetStaleOffer(state, UpdateChecker.CurrentVersion, settings.SkippedUpdateVersion))
            UpdateSchedule.Write(state);
        UpdateStateChanged?.Invoke(this, EventArgs.Empty);
        OfferPanel.Visibility = Visibility.Collapsed;
        UpdateStatus.FontWeight = FontWeights.Normal;
        ShowUpdateStatus(string.Format(Strings.About_UpdateSkipped, offer.Version), RunStatus.None);
    }

    async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_offer is not { } offer || _work is not null) return;

        // Set before any await: it blocks a second install and CheckNowAsync until EndInstall
        // clears it.
        _work = new CancellationTokenSource();
        var ct = _work.Token;
        OfferPanel.IsEnabled = false;
        CheckButton.IsEnabled = false;
        InstallPanel.Visibility = Visibility.Visible;
        CancelInstallButton.IsEnabled = true;
        InstallProgress.IsIndeterminate = true;

        try
        {
            // Waits once before downloading and again before installing, since a backup may start
            // while the download runs.
            await WaitForBackupAsync(ct);
            InstallText.Text = Strings.About_UpdateDownloading;
            var folder = Path.Combine(AppPaths.Data.Folder, "updates");
            // Older installers are removed so the folder holds only this download; a locked file
            // is left where it is.
            ClearOldDownloads(folder);
            // Created on the UI thread, so reports arrive there. The first report switches the bar
            // from indeterminate to the share.
            var progress = new Progress<double>(share =>
            {
                InstallProgress.IsIndeterminate = false;
                InstallProgress.Value = share;
            });
            var useApiMirror = false;
            var installer = await UpdateDownloader.DownloadAsync(
                offer.Manifest, folder, progress, ct, useApiMirror);

            // Downloading alone is easy to wait out; what the installer does
            // to the running copy is not, so nothing starts mid-backup.
            await WaitForBackupAsync(ct);
            // From here on there is no cancel, because the installer about to start cannot be
            // called back.
            CancelInstallButton.IsEnabled = false;
            InstallProgress.IsIndeterminate = true;
            InstallText.Text = Strings.About_UpdateInstalling;

            var start = new ProcessStartInfo(installer,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1") { UseShellExecute = false };
            Process.Start(start);
            // The pause is not cancellable and gives the installer time to start before the app
            // shuts down and frees its files.
            await Task.Delay(500, CancellationToken.None);
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            EndInstall(Strings.About_UpdateCancelled, RunStatus.None);
        }
        catch (UpdateException ex)
        {
            EndInstall(string.Format(Strings.About_UpdateFailed, ProblemText(ex)), RunStatus.Failed);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            EndInstall(string.Format(Strings.About_UpdateFailed, ex.Message), RunStatus.Failed);
        }
    }

    async Task WaitForBackupAsync(CancellationToken ct)
    {
        // Checks every 2 seconds. Cancelling interrupts the delay with OperationCanceledException.
        while (_isBusy())
        {
            InstallText.Text = Strings.About_UpdateWaitingBackup;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    static void ClearOldDownloads(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    void EndInstall(string text, RunStatus status)
    {
        // Reached only on cancel or failure; a successful install shuts the app down instead.
        _work?.Dispose();
        _work = null;
        InstallPanel.Visibility = Visibility.Collapsed;
        OfferPanel.IsEnabled = true;
        CheckButton.IsEnabled = true;
        UpdateStatus.FontWeight = FontWeights.Normal;
        ShowUpdateStatus(text, status);
    }

    void CancelInstall_Click(object sender, RoutedEventArgs e) => _work?.Cancel();

    /// <summary>
    /// Any other problem gets the generic invalid-update text.
    /// </summary>
    static string ProblemText(UpdateException ex) => ex.Problem switch
    {
        UpdateProblem.Network => Strings.Update_ErrNetwork,
        UpdateProblem.Signature => Strings.Update_ErrSignature,
        UpdateProblem.Download => Strings.Update_ErrDownload,
        UpdateProblem.BadUrl => Strings.Update_ErrUrl,
        _ => Strings.Update_ErrInvalid,
    };

    /// <summary>
    /// "Windows 11 25H2 (build 26100.8037, x64)". The display version
    /// string is what people recognise; the build and architecture are
    /// what a bug report needs. Windows 10's ProductName still says
    /// "Windows 10" past build 22000, so the build decides the name.
    /// </summary>
    static string WindowsVersion()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = key?.GetValue("ProductName") as string ?? "Windows";
            var display = key?.GetValue("DisplayVersion") as string ?? "";
            var build = key?.GetValue("CurrentBuild") as string ?? Environment.OSVersion.Version.Build.ToString();
            var ubr = key?.GetValue("UBR"); // cumulative update revision, often absent on early builds

            // Build 26100 ≥ 22000 turns "Windows 10 Pro" into "Windows 11 Pro"; a build that does
            // not parse keeps the name as read.
            if (int.TryParse(build, out var buildNumber) && buildNumber >= 22000)
                product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);

            // UBR is a registry DWORD, read back as int; without it the build stands alone.
            var full = ubr is int i ? $"{build}.{i}" : build;
            var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            // An empty display version leaves a double space after the name, and the Replace
            // removes it.
            return $"{product} {display} (build {full}, {arch})".Replace("  ", " ", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // Any failure reading the registry falls back to the runtime's own description.
            return RuntimeInformation.OSDescription;
        }
    }

    void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    void Kofi_Click(object sender, RoutedEventArgs e) => Open(KofiUrl);

    void Open(string uri)
    {
        try
        {
            // explorer.exe, not Process.Start(uri): on some machines, inside
            // a Windows service session, Start returns without handing the
            // URL to any handler and the click does nothing at all.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{uri}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageDialog.Show(Window.GetWindow(this), string.Format(Strings.About_LinkFailed, ex.Message),
                "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void CopyInfo_Click(object sender, RoutedEventArgs e)
    {
        var text = new StringBuilder()
            .AppendLine($"{Strings.About_Version}: {SysVersion.Text}")
            .AppendLine($"{Strings.About_Windows}: {SysWindows.Text}")
            .AppendLine($"{Strings.About_DotNet}: {SysDotNet.Text}")
            .AppendLine($"{Strings.About_Service}: {SysService.Text}")
            .AppendLine($"{Strings.About_DataFolder}: {SysData.Text}")
            .ToString();

        // Another app holding the clipboard makes one attempt throw even
        // though a moment later it works, so retry once before giving up.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException)
        {
            try
            {
                Thread.Sleep(100);
                Clipboard.SetText(text);
            }
            catch (System.Runtime.InteropServices.COMException) { return; }
        }
        CopiedText.Visibility = Visibility.Visible;
        // Stop then Start restarts the 3-second countdown, so a second copy keeps the note for a
        // full 3 seconds.
        _copiedTimer.Stop();
        _copiedTimer.Start();
    }

    // The page is a single column until there is room for two; narrow, the
    // right-hand sections move below the left ones.
    void Sections_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var wide = e.NewSize.Width >= TwoColumnsMinWidth;
        SectionsGrid.MaxWidth = wide ? TwoColumnsMaxWidth : OneColumnMaxWidth;
        // When narrow, the stack is capped at 820 and aligned to the left edge instead of floating
        // in the middle.
        SectionsGrid.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        // The second column is zero-width when narrow; the right sections move into column 0, row
        // 1, below the left ones.
        SecondColumn.Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        LeftSections.Margin = new Thickness(0, 0, wide ? ColumnGap : 0, 0);
        Grid.SetColumn(RightSections, wide ? 1 : 0);
        Grid.SetRow(RightSections, wide ? 0 : 1);
    }
}
