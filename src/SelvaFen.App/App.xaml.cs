/*
 * Starts the app in one of two modes. A power prompt request on the command line shows only that
 * dialog, and the process exits with its code. Otherwise the app claims the single-instance slot
 * for the data folder, secures the default data folder or relaunches elevated, loads settings,
 * applies language and theme, and opens the main window. Dispatcher exceptions and main-window
 * failures both go through ReportError. ApplyTheme can run more than once; each run stores the
 * accent in a static field that a preference-change handler, subscribed only on the first run,
 * reads back.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SelvaFen.App.Resources;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;
using Microsoft.Win32;

namespace SelvaFen.App;

public partial class App : Application
{
    /// <summary>
    /// The last accent applied, read by the UserPreferenceChanged handler when it reapplies the
    /// palette.
    /// </summary>
    static AppAccent _accent;
    /// <summary>
    /// Set on the first ApplyTheme call, so repeated calls never subscribe a second handler to
    /// SystemEvents.
    /// </summary>
    static bool _watchingWindows;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Registered before any other startup work, so later dispatcher exceptions are reported
        // instead of ending the process.
        DispatcherUnhandledException += OnUnhandledException;

        // A power prompt skips the single-instance claim, data folder setup and settings, so it
        // can run while a main instance is open.
        var request = PowerPrompt.Parse(e.Args);
        if (request is not null)
        {
            ShowPowerPrompt(request);
            return;
        }

        // Another instance already holds the claim for this data folder, so that instance is
        // brought forward and this one exits.
        if (!SingleInstance.Claim(AppPaths.Data))
        {
            SingleInstance.ShowExisting(AppPaths.Data);
            Shutdown();
            return;
        }

        // False means this process relaunched itself elevated or elevation failed; either way this
        // instance stops.
        if (!PrepareDataFolder())
        {
            Shutdown();
            return;
        }

        AppSettings settings;
        try
        {
            // Unreadable or malformed settings fall back to defaults; other exception types still
            // propagate.
            settings = new SettingsStore(AppPaths.Settings).Load();
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            settings = new AppSettings();
        }

        if (!string.IsNullOrEmpty(settings.Language))
        {
            try
            {
                // Setting both the default and the current UI culture covers threads created later
                // as well as this one; an unknown name leaves the system language.
                var culture = CultureInfo.GetCultureInfo(settings.Language);
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                CultureInfo.CurrentUICulture = culture;
            }
            catch (CultureNotFoundException) { }
        }

        ApplyTheme(settings.Theme, settings.Accent);
        AgentControl.RepairPath();
        SortGlyphFix.Register();
        base.OnStartup(e);

        try
        {
            // Without the explicit Shutdown below, a failed main window would leave the process
            // running with no window to close.
            new MainWindow().Show();
        }
        catch (Exception ex)
        {
            ReportError(ex, Strings.Error_Startup);
            Shutdown();
        }
    }

    void ShowPowerPrompt(PowerPrompt.Request prompt)
    {
        if (!string.IsNullOrEmpty(prompt.Language))
        {
            try
            {
                var culture = CultureInfo.GetCultureInfo(prompt.Language);
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                CultureInfo.CurrentUICulture = culture;
            }
            catch (CultureNotFoundException) { }
        }

        // Under the default mode, closing the dialog would end the app with exit code 0 before
        // Shutdown(exitCode) could pass on the dialog's result.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        int exitCode;
        try
        {
            ApplyTheme(prompt.Theme, prompt.Accent);
            var window = new PowerPromptWindow(prompt);
            window.ShowDialog();
            exitCode = window.ExitCode;
        }
        catch (Exception)
        {
            // Any failure, including theme or window creation, exits with -1.
            exitCode = -1;
        }

        Shutdown(exitCode);
    }

    bool PrepareDataFolder()
    {
        // Only the default data folder is secured; any other folder is used as it is.
        if (!AppPaths.Data.IsDefault)
            return true;
        // Security can't be applied from this process, so it relaunches elevated and returns false
        // so this instance shuts down.
        if (!DataFolderSecurity.CanApply)
            return RestartAsAdministrator();

        try
        {
            // Applied only when missing; a failure just warns, and startup continues with the
            // folder unchanged.
            if (!DataFolderSecurity.IsSecured(AppPaths.Data.Folder))
                DataFolderSecurity.Apply(AppPaths.Data.Folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or InvalidOperationException or System.Security.Principal.IdentityNotMappedException)
        {
            MessageDialog.Show(string.Format(Strings.Security_Failed, AppPaths.Data.Folder, exception.Message),
                "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return true;
    }

    static bool RestartAsAdministrator()
    {
        try
        {
            // With UseShellExecute, the "runas" verb asks for elevation through UAC; the arguments
            // after the executable path are passed on unchanged.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
                startInfo.ArgumentList.Add(argument);
            // The claim is released first so the elevated copy's Claim can succeed.
            SingleInstance.Release();
            Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Reached when the elevated start fails, for example when the UAC prompt is declined;
            // the method still returns false.
            MessageDialog.Show(Strings.Elevation_Required, "SelvaFen",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return false;
    }

    static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running after the report.
        e.Handled = true;
        ReportError(e.Exception, Strings.Error_Unexpected);
    }

    static void ReportError(Exception error, string message)
    {
        // The log lives under LocalApplicationData, independent of the data folder.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaFen", "errors.log");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Without a log, the message dialog below is the only trace left.
        }

        // The message is a format string: {0} receives the exception text and {1} the log path.
        MessageDialog.Show(string.Format(message, error.Message, logPath), "SelvaFen",
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static void ApplyTheme(AppTheme theme, AppAccent accent)
    {
        _accent = accent;
        // Any value other than Light or Dark follows the system setting.
        Current.ThemeMode = theme switch
        {
            AppTheme.Light => ThemeMode.Light,
            AppTheme.Dark => ThemeMode.Dark,
            _ => ThemeMode.System,
        };
        AccentPalette.Apply(Application.Current.Resources, accent);

        // In System mode the OS can switch between light and dark with no setting changing;
        // a custom accent is applied again when the user's preferences change.
        if (_watchingWindows)
            return;
        _watchingWindows = true;
        // The handler queues its work on the UI dispatcher at idle priority; Current? skips it
        // once the application is gone.
        SystemEvents.UserPreferenceChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            // Only a custom accent in System mode is reapplied; the default accent needs no
            // reapplying.
            if (_accent is not AppAccent.Default && Application.Current.ThemeMode == ThemeMode.System)
                AccentPalette.Apply(Application.Current.Resources, _accent);
        });
    }
}
