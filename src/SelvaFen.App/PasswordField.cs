using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SelvaFen.App.Resources;

namespace SelvaFen.App;

// One copy of the "show password" control: a PasswordBox and a TextBox swapped on Visibility, with an eye button
// that toggles between them.
public sealed class PasswordField : Grid
{
    private const string EyeGlyph = "\uE7B3"; // an eye; the slash crosses it while the password shows
    private const double EyeWidth = 32;

    public event RoutedEventHandler? PasswordChanged;

    private readonly PasswordBox _hidden;
    private readonly TextBox _shown;
    private readonly Line _slash;
    private readonly Button _eye;
    private readonly TextBlock _savedDots;
    private bool _hasSavedPassword;
    private bool _syncing;
    private bool _padded;

    public PasswordField()
    {
        _hidden = new PasswordBox();
        // The shown box keeps no undo history of the text typed into it.
        _shown = new TextBox { Visibility = Visibility.Collapsed, IsUndoEnabled = false };
        _slash = new Line
        {
            X1 = 2, Y1 = 2, X2 = 14, Y2 = 14,
            StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Visibility = Visibility.Collapsed,
        };
        _savedDots = new TextBlock
        {
            Text = new string('●', 8),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };

        // The Grid takes focus and hands it on to the visible box; it is not a tab stop itself.
        Focusable = true;
        KeyboardNavigation.SetIsTabStop(this, false);

        var icon = new GlyphText
        {
            Text = EyeGlyph,
            FontFamily = AppIcon.IconFont,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The slash takes the glyph's own colour, so both parts of the icon look the same in every
        // button state.
        _slash.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = icon });

        var iconHost = new Grid
        {
            Width = 16,
            Height = 16,
            Children = { icon, _slash },
        };
        _eye = new Button
        {
            Content = iconHost,
            Width = EyeWidth,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 3, 3, 3),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,          // clicked, never tabbed to
            Cursor = System.Windows.Input.Cursors.Arrow,
        };
        _eye.Click += (_, _) => Toggle();

        // Order sets the stacking: the eye goes last so it lies over the right edge of both boxes
        // and takes the clicks; the dots sit above the boxes but ignore the mouse.
        Children.Add(_hidden);
        Children.Add(_shown);
        Children.Add(_savedDots);
        Children.Add(_eye);

        // The two boxes mirror each other; Sync keeps each copy from feeding back into the other.
        _hidden.PasswordChanged += (_, e) => Sync(() => _shown.Text = _hidden.Password, e);
        _shown.TextChanged += (_, e) => Sync(() => _hidden.Password = _shown.Text, e);
        Loaded += (_, _) => OnLoaded();
        IsEnabledChanged += (_, _) => UpdateSavedDots();
        IsKeyboardFocusWithinChanged += (_, _) => UpdateSavedDots();

        UpdateEye();
    }

    // Tells the user a password is on file without showing the old one, which a reveal would make copyable.
    public bool HasSavedPassword
    {
        get => _hasSavedPassword;
        set
        {
            _hasSavedPassword = value;
            UpdateSavedDots();
        }
    }

    private void UpdateSavedDots()
    {
        // The dots stand in only for an empty, unfocused field, so they vanish as soon as the user
        // clicks in or starts typing.
        var show = _hasSavedPassword && _hidden.Password.Length == 0 && !IsKeyboardFocusWithin;
        _savedDots.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _savedDots.Opacity = IsEnabled ? 1 : 0.4;
        _eye.IsEnabled = _hidden.Password.Length > 0;  // dots are not the password; there is nothing to reveal
    }

    public string Password
    {
        get => _hidden.Password;
        // Setting the password raises the box's PasswordChanged, so the text box and listeners
        // follow through Sync.
        set => _hidden.Password = value;
    }

    public bool IsShown => _shown.Visibility == Visibility.Visible;

    // Select only what is currently shown.
    public void SelectAll()
    {
        if (IsShown) _shown.SelectAll();
        else _hidden.SelectAll();
    }

    // Focus given to the Grid itself goes on to the visible box.
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Only focus that lands on the Grid itself is passed on; focus moving between the children
        // is left alone.
        if (ReferenceEquals(e.NewFocus, this))
        {
            e.Handled = true;
            Box.Focus();
        }
    }

    // The child that actually takes typed input.
    private Control Box => IsShown ? _shown : _hidden;

    private void OnLoaded()
    {
        // Loaded can fire again when the control is re-attached, and without this guard each time
        // would widen the padding by another EyeWidth.
        if (!_padded)
        {
            _padded = true;
            foreach (var box in new Control[] { _hidden, _shown })
            {
                var p = box.Padding;
                // The extra right padding keeps text from running under the eye button that
                // overlays the box.
                box.Padding = new Thickness(p.Left, p.Top, p.Right + EyeWidth, p.Bottom);
            }

            // Lines the dots up with where typed text would start.
            _savedDots.Margin = new Thickness(
                _hidden.Padding.Left + _hidden.BorderThickness.Left, 0,
                EyeWidth, 0);
            _savedDots.FontSize = _hidden.FontSize;
            _savedDots.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = _hidden });
        }
        UpdateSavedDots();

        // The name is read on Loaded because markup sets it after the constructor has run, and
        // screen readers announce the inner box that holds focus.
        var name = System.Windows.Automation.AutomationProperties.GetName(this);
        if (!string.IsNullOrEmpty(name))
        {
            System.Windows.Automation.AutomationProperties.SetName(_hidden, name);
            System.Windows.Automation.AutomationProperties.SetName(_shown, name);
        }
    }

    private void Sync(Action copy, RoutedEventArgs e)
    {
        if (_syncing) return;   // two boxes mirroring each other must not feed back into one another
        _syncing = true;
        try
        {
            copy();
        }
        finally
        {
            _syncing = false;
        }
        // The mirrored copy returns early, so listeners hear one PasswordChanged per edit.
        UpdateSavedDots();
        PasswordChanged?.Invoke(this, e);
    }

    private void Toggle()
    {
        // Read before the swap, because collapsing the focused box takes focus away from it.
        var keepFocus = IsKeyboardFocusWithin;
        var show = !IsShown;
        _shown.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _hidden.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        UpdateEye();

        if (keepFocus)
        {
            Box.Focus();
            if (show) _shown.CaretIndex = _shown.Text.Length;   // a text box opens at 0 rather than at the end
        }
    }

    private void UpdateEye()
    {
        // The slash crosses the eye while the password shows.
        _slash.Visibility = IsShown ? Visibility.Visible : Visibility.Collapsed;
        var label = IsShown ? Strings.Btn_HidePassword : Strings.Btn_ShowPassword;
        _eye.ToolTip = label;
        System.Windows.Automation.AutomationProperties.SetName(_eye, label);
    }
}
