using System.Windows;
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;

namespace SelvaFen.App;

/// <summary>
/// Asks for the password that protects the passwords an export carries: of one task (its shares and BitLocker
/// drives), or of the whole configuration (with the mail password, and the history if wanted). No password
/// leaves them out of the file, once the user has confirmed that.
/// </summary>
public partial class ExportWindow : Window
{
    /// <summary>Shorter passwords are refused: the file may travel, and only this stands between it and a
    /// guess.</summary>
    private const int MinPasswordLength = 8;

    private readonly string _confirmNoPassword;

    /// <summary>One task, exported on its own.</summary>
    public ExportWindow(string taskName)
    {
        InitializeComponent();
        Title = Strings.ExportTask_Title;
        IntroText.Text = string.Format(Strings.ExportTask_Intro, taskName);
        PasswordHint.Text = string.Format(Strings.ExportTask_PasswordHint, MinPasswordLength);
        _confirmNoPassword = Strings.ExportTask_ConfirmNoPassword;
        Start();
    }

    /// <summary>The whole configuration: tasks, settings and, when <see cref="IncludeHistory"/>, the history.</summary>
    public ExportWindow()
    {
        InitializeComponent();
        Title = Strings.Export_Title;
        IntroText.Text = Strings.Export_Intro;
        PasswordHint.Text = string.Format(Strings.Export_PasswordHint, MinPasswordLength);
        HistoryPanel.Visibility = Visibility.Visible;
        _confirmNoPassword = Strings.Export_ConfirmNoPassword;
        Start();
    }

    /// <summary>The password chosen; null when the passwords are left out.</summary>
    public string? Password { get; private set; }

    /// <summary>Whether the history goes into the file (whole configuration only).</summary>
    public bool IncludeHistory => HistoryBox.IsChecked == true;

    private void Start()
    {
        WindowLayout.DisableMaximize(this);
        Format.SetStatusText(ErrorText, RunStatus.Failed);
        PasswordBox.PasswordChanged += (_, _) => Edited();
        AgainBox.PasswordChanged += (_, _) => Edited();
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void Edited()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        NoSecretsText.Visibility = PasswordBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var password = PasswordBox.Password;
        if (password != AgainBox.Password)
        {
            ShowError(Strings.Export_ErrPasswordsDiffer);
            return;
        }
        if (password.Length > 0 && password.Length < MinPasswordLength)
        {
            ShowError(string.Format(Strings.Export_ErrPasswordShort, MinPasswordLength));
            return;
        }
        if (password.Length == 0
            && MessageDialog.Show(this, _confirmNoPassword, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        Password = password.Length > 0 ? password : null;
        DialogResult = true;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
