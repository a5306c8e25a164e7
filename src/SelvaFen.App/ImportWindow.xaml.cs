using System.IO;
using System.Text.Json;
using System.Windows;
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.App;

/// <summary>Vorschau vor dem Import. Zwei Arten: ein ganzer Job mit gegebenenfalls Verlauf
/// und Geheimnissen, oder eine einzelne Aufgabe, die zu den vorhandenen hinzugefügt wird.</summary>
public partial class ImportWindow : Window
{
    private readonly string _file;
    private readonly ConfigManifest _manifest;

    /// <summary>Die vorhandenen Aufgaben; nur bei der einzelnen Aufgabe gesetzt.</summary>
    private readonly IReadOnlyCollection<BackupTask>? _existing;

    /// <summary>Rückfrage, wenn ohne Passwort importiert wird.</summary>
    private readonly string _confirmNoPassword = Strings.Import_ConfirmNoPassword;

    /// <param name="existing">Die vorhandenen Aufgaben, gegen die die Aufgabe geprüft wird.</param>
    public ImportWindow(string file, ConfigManifest manifest, IReadOnlyCollection<BackupTask>? existing)
    {
        InitializeComponent();
        _file = file;
        _manifest = manifest;
        _existing = existing;
        // Replaces the field initializer's job prompt with the single-task prompt. The job
        // constructor keeps the initializer's value.
        _confirmNoPassword = Strings.ImportTask_ConfirmNoPassword;

        Title = Strings.ImportTask_Title;
        FileText.Text = Path.GetFileName(file);
        OriginText.Text = string.Format(Strings.Import_Origin,
            manifest.CreatedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
            manifest.Computer, manifest.AppVersion);

        ContentText.Text = string.Format(Strings.ImportTask_Content, manifest.TaskName)
            + Environment.NewLine + Strings.Import_SecretsYes;

        // Eine einzelne Aufgabe bringt keinen Verlauf mit.
        HistoryBox.Visibility = Visibility.Collapsed;

        ReplaceText.Text = Strings.ImportTask_Adds;

        // The task constructor always focuses the password box, whatever the manifest says.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    /// <param name="currentTasks">Wie viele Aufgaben heute eingetragen sind.</param>
    /// <param name="safetyFolder">Wie die Sicherheitssicherung danach heißt.</param>
    public ImportWindow(string file, ConfigManifest manifest, int currentTasks, string safetyFolder)
    {
        InitializeComponent();
        _file = file;
        _manifest = manifest;

        FileText.Text = Path.GetFileName(file);
        OriginText.Text = string.Format(Strings.Import_Origin,
            manifest.CreatedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
            manifest.Computer, manifest.AppVersion);
        ContentText.Text = string.Format(Strings.Import_Content, manifest.Tasks)
            + Environment.NewLine + (manifest.Email ? Strings.Import_EmailYes : Strings.Import_EmailNo)
            + Environment.NewLine + (manifest.History ? Strings.Import_HistoryYes : Strings.Import_HistoryNo)
            + Environment.NewLine + (manifest.Secrets ? Strings.Import_SecretsYes : Strings.Import_SecretsNo);
        HistoryBox.Visibility = manifest.History ? Visibility.Visible : Visibility.Collapsed;
        PasswordPanel.Visibility = manifest.Secrets ? Visibility.Visible : Visibility.Collapsed;

        ReplaceText.Text = string.Format(Strings.Import_Replace, currentTasks, safetyFolder);
        Format.SetStatusText(ReplaceText, RunStatus.Skipped);

        // The password box gets focus only when there is something to decrypt. Otherwise Import
        // gets it, so Enter confirms.
        Loaded += (_, _) => (manifest.Secrets ? (UIElement)PasswordBox : ImportButton).Focus();
    }

    /// <summary>Gesetzt: ein ganzer Job.</summary>
    public ImportedConfig? Result { get; private set; }

    /// <summary>Gesetzt: eine einzelne Aufgabe.</summary>
    public ImportedTask? TaskResult { get; private set; }

    /// <summary>Wird der Verlauf mitgenommen? Liegt keiner in der Datei, gibt es auch nichts
    /// zu wählen.</summary>
    public bool IncludeHistory => _manifest.History && HistoryBox.IsChecked == true;

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // Without secrets in the file, the password box is ignored and an empty password is
        // passed.
        string password = _manifest.Secrets ? PasswordBox.Password : "";
        ImportButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;

        try
        {
            // Das Lesen und Entschlüsseln läuft im Hintergrund, damit die Oberfläche nicht stockt.
            if (_existing is not null)
                TaskResult = await Task.Run(() => ConfigTransfer.ReadTask(_file, password, DateTime.UtcNow, _existing));
            else
                Result = await Task.Run(() => ConfigTransfer.Read(_file, password, DateTime.UtcNow));
        }
        catch (WrongPasswordException)
        {
            ShowError(Strings.Import_ErrPassword);
            // Selecting the text lets the next attempt overwrite the wrong password instead of
            // appending to it.
            PasswordBox.SelectAll();
            PasswordBox.Focus();
            return;
        }
        catch (Exception ex) when (ex is ConfigFileException or InvalidDataException or JsonException)
        {
            ShowError(Strings.Import_ErrDamaged);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(string.Format(Strings.Import_ErrFile, ex.Message));
            return;
        }
        finally { ImportButton.IsEnabled = true; }

        // Asked only after a successful read. If the user declines, both results are cleared and
        // the window stays open, so a retry can start from a clean state.
        if (_manifest.Secrets && password.Length == 0
            && MessageDialog.Show(this, _confirmNoPassword,
                   Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                   MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            Result = null;
            TaskResult = null;
            return;
        }

        DialogResult = true;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
