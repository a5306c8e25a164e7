/*
 * Builds and shows a modal, themed message box. The constructor picks the icon glyph and its brush
 * from the MessageBoxImage value, picks the button set from MessageBoxButton, and chooses the
 * default button and the result used when the window is dismissed. Each button click stores its
 * own result and closes the window. Show builds the dialog, falls back to the native MessageBox if
 * building fails, and picks an owner window. It then runs ShowDialog and returns the stored
 * result. Pressing Ctrl+C copies the caption and text.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelvaFen.App.Resources;

namespace SelvaFen.App;

/// <summary>
/// Themed replacement for <c>MessageBox</c>.
/// </summary>
public partial class MessageDialog
{
    /// <summary>
    /// Holds the clicked button's result. It starts as _closeResult, so closing the window without
    /// a click returns that value.
    /// </summary>
    private MessageBoxResult _result;
    private readonly MessageBoxResult _closeResult;

    private MessageDialog(
        string text, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
    {
        InitializeComponent();
        WindowLayout.DisableMaximize(this);
        Title = caption;
        MessageText.Text = text;
        // Caps the text area at 60% of the work area's height so longer text scrolls. For example,
        // a 1000-pixel-high work area gives a limit of 600.
        TextScroll.MaxHeight = SystemParameters.WorkArea.Height * .6;
        var (glyph, brush) = image switch
        {
            MessageBoxImage.Error => ("\uE783", "SystemFillColorCriticalBrush"),
            MessageBoxImage.Warning => ("\uE7BA", "SystemFillColorCautionBrush"),
            MessageBoxImage.Question => ("\uE9CE", "AccentTextFillColorPrimaryBrush"),
            MessageBoxImage.Information => ("\uE946", "AccentTextFillColorPrimaryBrush"),
            _ => ((string?)null, "")
        };
        if (glyph != null)
        {
            IconText.Text = glyph;
            IconText.FontFamily = AppIcon.IconFont;
            IconText.SetResourceReference(TextBlock.ForegroundProperty, brush);
            IconText.Visibility = Visibility.Visible;
        }
        MessageBoxResult[] choices = buttons switch
        {
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            _ => [MessageBoxResult.OK]
        };
        // Cancel is used if offered, else No, else OK. For example, YesNo gives No and OK gives
        // OK. The matching button also gets IsCancel, so Escape triggers it.
        _closeResult = choices.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
            : choices.Contains(MessageBoxResult.No) ? MessageBoxResult.No : MessageBoxResult.OK;
        _result = _closeResult;  // Closing via the X, Escape, or Alt+F4 counts as dismissing.
        // A defaultResult that is not among the buttons, such as None, falls back to the first
        // button. For example, YesNoCancel with None makes Yes the default.
        MessageBoxResult focused = choices.Contains(defaultResult) ? defaultResult : choices[0];
        Button? focus = null;
        foreach (MessageBoxResult choice in choices)
        {
            string label = choice switch
            {
                MessageBoxResult.Yes => Strings.Btn_Yes,
                MessageBoxResult.No => Strings.Btn_No,
                MessageBoxResult.Cancel => Strings.Btn_Cancel,
                _ => Strings.Btn_Ok
            };

            var button = new Button
            {
                Content = label,
                MinWidth = 96,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice == focused,
                IsCancel = choice == _closeResult
            };
            if (choice == focused)
            {
                button.SetResourceReference(StyleProperty, "AccentButtonStyle");
                focus = button;
            }

            // Each foreach iteration has its own choice variable, so every button's handler
            // records its own result.
            button.Click += (_, _) => { _result = choice; Close(); };
            ButtonPanel.Children.Add(button);
        }
        // Focus is given once the window has loaded and the button is part of the visual tree.
        Loaded += (_, _) => focus?.Focus();
        // The sound plays after the content first renders, so it coincides with the dialog
        // appearing. MessageBoxImage.None gives null and plays no sound.
        ContentRendered += (_, _) => Sound(image)?.Play();
    }

    private static SystemSound? Sound(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => SystemSounds.Hand,
        MessageBoxImage.Warning => SystemSounds.Exclamation,
        MessageBoxImage.Question => SystemSounds.Question,
        MessageBoxImage.Information => SystemSounds.Asterisk,
        _ => null
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The modifiers must equal Control exactly, so Ctrl+Shift+C is not handled here.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // If the clipboard cannot be opened, the copy is skipped. The key is still marked
            // handled.
            try { Clipboard.SetText(Title + Environment.NewLine + Environment.NewLine + MessageText.Text); }
            catch (System.Runtime.InteropServices.ExternalException) { /* the clipboard is busy */ }
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    public static MessageBoxResult Show(
        Window? owner, string text, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        MessageDialog dialog;
        // Only these two exception types switch to the native dialog. Any other exception
        // propagates to the caller.
        try { dialog = new MessageDialog(text, caption, buttons, image, defaultResult); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Windows.Markup.XamlParseException)
        {
            // The themed dialog could not be built: fall back to the native dialog.
            return owner == null ? MessageBox.Show(text, caption, buttons, image, defaultResult)
                                 : MessageBox.Show(owner, text, caption, buttons, image, defaultResult);
        }
        // Without an explicit owner, the application's active window is used. If no window is
        // active, owner stays null.
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // A hidden owner or the dialog itself is not used. Such a dialog is centered on the screen
        // instead.
        if (owner != null && owner.IsVisible && owner != dialog) dialog.Owner = owner;
        else
        {
            // No visible owner: center on the screen and show in the taskbar.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
        }
        dialog.ShowDialog();
        // This is the clicked button's result, or _closeResult if the window was closed another
        // way.
        return dialog._result;
    }

    public static MessageBoxResult Show(
        string text, string caption, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, text, caption, buttons, image, defaultResult);
}
