/*
 * A time-of-day entry built from two number fields, hours 0–23 and minutes 0–59, each shown as two
 * digits. Each field reports typed or stepped changes through a callback, and the picker turns
 * that into ValueChanged only while _setting is false. The Value setter raises that flag around
 * its two writes. Label gives the picker and each field a combined accessible name.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SelvaFen.App.Resources;

namespace SelvaFen.App;

/// <summary>Hours and minutes as two fields with spinner arrows. A field takes only digits
/// up to its maximum; the arrows, arrow keys and the mouse wheel step and wrap around.
/// Shift + arrow moves the minutes in jumps of five.</summary>
public sealed class TimePicker : UserControl
{
    private readonly NumberField _hours, _minutes;
    private bool _setting;

    public event EventHandler? ValueChanged;

    public TimePicker()
    {
        _hours = new NumberField(23, Strings.Time_Hours, 1, () => OnFieldChanged());
        _minutes = new NumberField(59, Strings.Time_Minutes, 1, () => OnFieldChanged(), shiftStep: 5);
        var colon = new TextBlock { Text = ":", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_hours);
        row.Children.Add(colon);
        row.Children.Add(_minutes);
        Content = row;
        // The default of 21:00 goes through the setter, so no ValueChanged is raised.
        Value = new TimeOnly(21, 0);
    }

    public TimeOnly Value
    {
        // The fields keep 0–23 and 0–59, so TimeOnly always gets parts in range.
        get => new(_hours.Value, _minutes.Value);
        set
        {
            _setting = true;
            _hours.Value = value.Hour;
            _minutes.Value = value.Minute;
            _setting = false;
        }
    }

    public string Label
    {
        get => AutomationProperties.GetName(this);
        set { AutomationProperties.SetName(this, value); _hours.SetName($"{value} · {Strings.Time_Hours}"); _minutes.SetName($"{value} · {Strings.Time_Minutes}"); }
    }

    private void OnFieldChanged()
    {
        if (!_setting) ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class NumberField : StackPanel
    {
        private readonly int _max, _step, _shiftStep;
        private readonly Action _changed;
        private readonly TextBox _box;
        private int _value;

        public NumberField(int max, string name, int step, Action changed, int shiftStep = 0)
        {
            _max = max;
            _step = step;
            // A value of zero or less means Shift moves by the plain step.
            _shiftStep = shiftStep > 0 ? shiftStep : step;
            _changed = changed;
            Orientation = Orientation.Horizontal;
            _box = new TextBox { Width = 44, MaxLength = 2, TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                InputScope = new System.Windows.Input.InputScope { Names = { new System.Windows.Input.InputScopeName(System.Windows.Input.InputScopeNameValue.Number) } } };
            AutomationProperties.SetName(_box, name);
            // Refuses non-digits and any keystroke whose result, with the selection replaced,
            // would pass two digits or the maximum. For example, with hours showing 2 and the
            // caret at the end, typing 5 would give 25, which is over 23.
            _box.PreviewTextInput += (_, e) => { e.Handled = !e.Text.All(char.IsAsciiDigit) || !Fits(WouldBe(e.Text)); };
            DataObject.AddPastingHandler(_box, (_, e) =>
            {
                // Only the digit check applies here, so a paste such as 99 into hours gets through
                // and Typed then resets it.
                if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text || !text.Trim().All(char.IsAsciiDigit))
                    e.CancelCommand();
            });
            _box.TextChanged += (_, _) => Typed();
            // Leaving the field rewrites it as the padded stored value, so an empty box shows the
            // last value again and 7 becomes 07.
            _box.LostKeyboardFocus += (_, _) => Show();
            _box.GotKeyboardFocus += (_, _) => _box.SelectAll();
            _box.PreviewKeyDown += (_, e) =>
            {
                if (e.Key is Key.Up or Key.Down) { Step(e.Key == Key.Up ? 1 : -1); e.Handled = true; }
            };
            _box.PreviewMouseWheel += (_, e) => { Step(e.Delta > 0 ? 1 : -1); e.Handled = true; };
            var arrows = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
            arrows.Children.Add(Arrow("\uE70E", Strings.Time_Up, 1));
            arrows.Children.Add(Arrow("\uE70D", Strings.Time_Down, -1));
            Children.Add(_box);
            Children.Add(arrows);
            Show();
        }

        public int Value
        {
            get => _value;
            // This clamps rather than wraps, so 75 minutes becomes 59.
            set { _value = Math.Clamp(value, 0, _max); Show(); }
        }

        public void SetName(string name) => AutomationProperties.SetName(_box, name);

        private RepeatButton Arrow(string glyph, string name, int direction)
        {
            // The button is not focusable, so keyboard focus stays in the box; holding it repeats
            // after 400 ms, then every 80 ms.
            var button = new RepeatButton
            {
                Content = new GlyphText { Text = glyph, FontFamily = AppIcon.IconFont, FontSize = 8 },
                Width = 22, Height = 15, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 1),
                Focusable = false, Delay = 400, Interval = 80
            };
            AutomationProperties.SetName(button, name);
            button.Click += (_, _) => Step(direction);
            return button;
        }

        private void Step(int direction)
        {
            var jump = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? _shiftStep : _step;
            var next = _value + direction * jump;
            // Big jumps land on multiples of the jump. Up from 7 by 5 gives 12, snapped to 10.
            // Down from 7 snaps to 5, while down from 10 goes to 5.
            if (jump > 1) next = direction > 0 ? next - next % jump : (_value % jump == 0 ? next : _value - _value % jump);
            // C# % keeps the sign of the dividend, so the added _max + 1 folds negatives back.
            // From 0 minutes, down by 5 gives -5, and ((-5 % 60) + 60) % 60 = 55.
            _value = ((next % (_max + 1)) + _max + 1) % (_max + 1);
            // Forced because the box may be focused. The text change this causes reaches Typed,
            // which sees the same value and stays quiet.
            Show(force: true);
            if (_box.IsKeyboardFocused) _box.SelectAll();
            _changed();
        }

        private string WouldBe(string typed)
        {
            var text = _box.Text;
            // The selection is clamped so the slices below stay within the text.
            var start = Math.Min(_box.SelectionStart, text.Length);
            var length = Math.Min(_box.SelectionLength, text.Length - start);
            return text[..start] + typed + text[(start + length)..];
        }

        /// <summary>
        /// Empty text counts as fitting, so the box can be cleared and retyped. NumberStyles.None
        /// rejects signs and spaces.
        /// </summary>
        private bool Fits(string text) =>
            text.Length <= 2 && (text.Length == 0 || (int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) && n <= _max));

        private void Typed()
        {
            // An empty box keeps the old value until focus leaves and Show restores it.
            if (_box.Text.Length == 0) return;
            if (!Fits(_box.Text)) { Show(force: true); return; }
            var n = int.Parse(_box.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
            if (n != _value) { _value = n; _changed(); }
        }

        private void Show(bool force = false)
        {
            var shown = _value.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            // Unless forced, partial text in a focused box, such as 7 instead of 07, is left as
            // typed.
            if (_box.Text != shown && (force || !_box.IsKeyboardFocused)) _box.Text = shown;
        }
    }
}
