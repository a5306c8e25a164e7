using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Running;

namespace SelvaFen.App;

// Asks whether to run the power action after a task has finished; the window only returns a code in ExitCode,
// the caller acts on it.
public partial class PowerPromptWindow : Window
{
    private readonly PowerPrompt.Request _request;
    /// <summary>
    /// Ticking every 200 ms keeps the seconds text within a fifth of a second of each boundary.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Seconds from opening to the deadline, at least 1. A deadline 30 s away gives 30, and one
    /// already past gives 1.
    /// </summary>
    private readonly double _total;

    /// <summary>
    /// Starts as the Keep code, so closing the window any other way counts as keeping the computer
    /// on.
    /// </summary>
    public int ExitCode { get; private set; } = 2;

    public PowerPromptWindow(PowerPrompt.Request request)
    {
        InitializeComponent();
        WindowLayout.DisableMaximize(this);

        _request = request;

        // Never below one second, so the bar always has a usable divisor.
        _total = Math.Max(1, (request.DeadlineUtc - DateTime.UtcNow).TotalSeconds);

        IconText.Text = "\uE7BA";
        IconText.FontFamily = AppIcon.IconFont;
        IconText.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");

        FinishedText.Text = string.Format(Texts.PowerPrompt_Finished, request.TaskName);

        (NowButton.Content, KeepButton.Content) = request.Kind switch
        {
            TaskActionKind.Restart    => (Texts.PowerPrompt_NowRestart,    Texts.PowerPrompt_DontRestart),
            TaskActionKind.Sleep      => (Texts.PowerPrompt_NowSleep,      Texts.PowerPrompt_KeepOn),
            TaskActionKind.Hibernate  => (Texts.PowerPrompt_NowHibernate,  Texts.PowerPrompt_KeepOn),
            _                           => (Texts.PowerPrompt_NowShutdown,   Texts.PowerPrompt_KeepOn),
        };

        _timer.Tick += (_, _) => Tick();

        Loaded += (_, _) =>
        {
            _timer.Start();

            // Focus starts on the safe button.
            KeepButton.Focus();

            // The first tick waits for the window to show: a deadline already past closes it at once.
            Tick();
        };
        // The window is raised and sounds once it has actually rendered.
        ContentRendered += (_, _) =>
        {
            // The width is taken at the first render rather than per tick, so going from "10 seconds" to
            // "9 seconds" does not reflow the sentence.
            CountdownText.MinWidth = Math.Ceiling(CountdownText.DesiredSize.Width);

            Activate();
            SystemSounds.Exclamation.Play();
        };
        // Stopping the timer here keeps a later tick from calling Close on a closed window.
        Closed += (_, _) => _timer.Stop();
    }

    private void Tick()
    {
        var remaining = (_request.DeadlineUtc - DateTime.UtcNow).TotalSeconds;
        // Reaching the deadline returns 32000, distinct from the button codes 1 and 2. The timer
        // stops first, so no further tick closes again.
        if (remaining <= 0)
        {
            ExitCode = 32000;
            _timer.Stop();
            Close();
            return;
        }

        // Rounded up, so the last second still reads as 1.
        var seconds = (int)Math.Ceiling(remaining);
        // With 9.2 s left the text reads 10 seconds. Only a rounded value of exactly 1 takes the
        // singular text.
        var unit    = seconds == 1 ? Texts.PowerPrompt_OneSecond : string.Format(Texts.PowerPrompt_Seconds, seconds);
        CountdownText.Text = string.Format(_request.Kind switch
        {
            TaskActionKind.Restart   => Texts.PowerPrompt_Restart,
            TaskActionKind.Sleep     => Texts.PowerPrompt_Sleep,
            TaskActionKind.Hibernate => Texts.PowerPrompt_Hibernate,
            _                           => Texts.PowerPrompt_Shutdown,
        }, unit);

        // Fraction of the original wait: 15 s of 30 gives 0.5. The clamp keeps a clock moved
        // backwards from overfilling the bar.
        TimeBar.Value = Math.Clamp(remaining / _total, 0, 1);
    }

    private void Now_Click(object sender, RoutedEventArgs e)
    {
        ExitCode = 1;
        Close();
    }

    private void Keep_Click(object sender, RoutedEventArgs e)
    {
        ExitCode = 2;
        Close();
    }
}
