/*
 * A modal prompt for one line of text. The constructor fills in the prompt, the starting value and
 * an optional hint, and each edit hides the last error and refreshes the optional Describe
 * preview. OK runs the caller's validator on the trimmed value and sets a true DialogResult only
 * when it returns null; otherwise the message is shown and focus returns to the box.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;

namespace SelvaFen.App;

public partial class TextInputDialog : Window
{
    private readonly Func<string, string?> _validate;

    public TextInputDialog(string title, string prompt, string value, string? hint, Func<string, string?> validate)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        AutomationProperties.SetName(ValueBox, prompt);
        ValueBox.Text = value;
        if (hint is not null) { HintText.Text = hint; HintText.Visibility = Visibility.Visible; }
        _validate = validate;
        Format.SetStatusText(WarningText, RunStatus.Warning);
        ValueBox.TextChanged += (_, _) => { ErrorText.Visibility = Visibility.Collapsed; ShowMeaning(); };
        // This runs on Loaded rather than in the constructor, so Describe, which an object
        // initializer sets after the constructor, is already present. Select-all lets the first
        // keystroke replace the starting value.
        Loaded += (_, _) => { ShowMeaning(); ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    /// <summary>Describes what the typed value will do, so a dangerous or odd choice is visible
    /// before it is saved. Second slot: the warning shown on its own, when there is one.</summary>
    public Func<string, (string? Meaning, string? Warning)>? Describe { get; init; }

    public string Value => ValueBox.Text.Trim();

    private void ShowMeaning()
    {
        // With no Describe, both slots are null and both lines collapse.
        var (meaning, warning) = Describe?.Invoke(Value) ?? (null, null);
        MeaningText.Text = meaning ?? "";
        MeaningText.Visibility = meaning is null ? Visibility.Collapsed : Visibility.Visible;
        WarningText.Text = warning ?? "";
        WarningText.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var error = _validate(Value);
        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            ValueBox.Focus();
            return;
        }
        DialogResult = true;
    }
}
