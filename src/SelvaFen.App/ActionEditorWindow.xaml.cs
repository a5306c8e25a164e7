using System.IO;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;

namespace SelvaFen.App;

/// <summary>A modal editor for one task action. An action that runs before the task offers StopOnFailure. An action
/// that runs <c>after</c> the task offers OnlyIfSucceeded. It also offers the power kinds, but only when the task has
/// no power action yet (<c>powerTaken</c>). If <c>action</c> is null a new one is created. The result is in
/// <see cref="Action"/>.</summary>
public partial class ActionEditorWindow : Window
{
    // A label paired with a value for the combo boxes. A generic type cannot be created in XAML, so the lists are
    // built in code.
    private sealed record Choice<T>(string Label, T Value)
    {
        /// <summary>
        /// The combo box shows ToString, so the label appears without an item template.
        /// </summary>
        public override string ToString() => Label;
    }

    public sealed record ServiceItem(string Name, string DisplayName)
    {
        /// <summary>
        /// After a pick, the editable box shows the service name, which is what Ok_Click stores.
        /// </summary>
        public override string ToString() => Name;
    }

    private readonly bool _after;
    private readonly bool _isNew;
    /// <summary>
    /// Once the user has typed a timeout, changing the kind no longer resets it.
    /// </summary>
    private bool _timeoutTyped;
    /// <summary>
    /// Marks the text changes made by code, so they do not count as typed.
    /// </summary>
    private bool _settingTimeout;

    public TaskAction Action { get; private set; }

    public ActionEditorWindow(TaskAction? action, bool after, bool powerTaken)
    {
        InitializeComponent();
        _after = after;
        _isNew = action is null;
        Action = action ?? new TaskAction { Kind = TaskActionKind.RunProgram };
        Title = action is null ? Strings.ActionEditor_TitleNew : Strings.ActionEditor_TitleEdit;

        var kinds = new List<Choice<TaskActionKind>>
        {
            new(Strings.ActionKind_RunProgram, TaskActionKind.RunProgram),
            new(Strings.ActionKind_StopService, TaskActionKind.StopService),
            new(Strings.ActionKind_StartService, TaskActionKind.StartService),
            new(Strings.ActionKind_CloseProgram, TaskActionKind.CloseProgram),
        };
        // Power kinds are offered only after the task, and only while the task has none, so a task
        // has at most one.
        if (after && !powerTaken)
        {
            kinds.Add(new(Strings.ActionKind_Shutdown, TaskActionKind.Shutdown));
            kinds.Add(new(Strings.ActionKind_Restart, TaskActionKind.Restart));
            kinds.Add(new(Strings.ActionKind_Sleep, TaskActionKind.Sleep));
            kinds.Add(new(Strings.ActionKind_Hibernate, TaskActionKind.Hibernate));
        }

        WhenBox.ItemsSource = new[]
        {
            new Choice<bool>(Strings.ActionEditor_WhenAlways, false),
            new Choice<bool>(Strings.ActionEditor_WhenSucceeded, true),
        };
        // Index 1 is the "only if succeeded" choice (true).
        WhenBox.SelectedIndex = Action.OnlyIfSucceeded ? 1 : 0;
        StopBox.IsChecked = Action.StopOnFailure;
        ForceBox.IsChecked = Action.Force;
        TimeoutBox.Text = Action.TimeoutMinutes.ToString(System.Globalization.CultureInfo.CurrentCulture);
        ServiceBox.ItemsSource = Services();
        switch (Action.Kind)
        {
            case TaskActionKind.RunProgram:
                ProgramBox.Text = Action.Target;
                ArgumentsBox.Text = Action.Arguments;
                break;
            case TaskActionKind.StopService or TaskActionKind.StartService:
                ServiceBox.Text = Action.Target;
                break;
            case TaskActionKind.CloseProgram:
                CloseBox.Text = Action.Target;
                break;
        }
        KindBox.ItemsSource = kinds;
        // Selecting raises Kind_Changed, which lays out the panels. A kind missing from the list
        // falls back to the first, RunProgram.
        KindBox.SelectedItem = kinds.FirstOrDefault(k => k.Value == Action.Kind) ?? kinds[0];
        // Keyboard focus starts on the action type, the first control in every layout.
        Loaded += (_, _) => KindBox.Focus();
    }

    private TaskActionKind Kind => ((Choice<TaskActionKind>)KindBox.SelectedItem).Value;

    private static List<ServiceItem> Services()
    {
        try
        {
            // The installed services, sorted by display name. Only a picked item stores the service name; typed
            // text is used as it is.
            return ServiceController.GetServices()
                .Select(s => { using (s) return new ServiceItem(s.ServiceName, s.DisplayName); })
                .OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return []; // the picker unavailable: a typed name only
        }
    }

    private void Timeout_Changed(object sender, TextChangedEventArgs e)
    {
        // The text set in the constructor arrives before load and does not count as typed.
        if (!_settingTimeout && IsLoaded)
        {
            _timeoutTyped = true;
        }
    }

    private void Kind_Changed(object sender, SelectionChangedEventArgs e)
    {
        var kind = Kind;
        var power = TaskAction.IsPowerKind(kind);
        ProgramPanel.Visibility = kind == TaskActionKind.RunProgram ? Visibility.Visible : Visibility.Collapsed;
        ServicePanel.Visibility = kind is TaskActionKind.StopService or TaskActionKind.StartService
            ? Visibility.Visible : Visibility.Collapsed;
        ClosePanel.Visibility = kind == TaskActionKind.CloseProgram ? Visibility.Visible : Visibility.Collapsed;
        TimeoutPanel.Visibility = power ? Visibility.Collapsed : Visibility.Visible;
        PowerHint.Visibility = power ? Visibility.Visible : Visibility.Collapsed;
        StopBox.Visibility = _after ? Visibility.Collapsed : Visibility.Visible;
        WhenPanel.Visibility = _after ? Visibility.Visible : Visibility.Collapsed;
        // A new action gets the kind's default timeout unless the user typed one; an edited action
        // keeps its own.
        if (_isNew && !_timeoutTyped && !power)
        {
            _settingTimeout = true;
            TimeoutBox.Text = TaskAction.DefaultMinutes(kind).ToString(System.Globalization.CultureInfo.CurrentCulture);
            _settingTimeout = false;
        }
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Strings.ActionEditor_ProgramFilter };
        // Start in the folder of the path in the field, but only if that folder exists.
        var current = Environment.ExpandEnvironmentVariables(ProgramBox.Text.Trim().Trim('"'));
        if (current.Length > 0 && Path.GetDirectoryName(current) is { } folder && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }
        if (dialog.ShowDialog(this) == true)
        {
            ProgramBox.Text = dialog.FileName;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var kind = Kind;
        string? error = null;
        var target = "";
        switch (kind)
        {
            case TaskActionKind.RunProgram:
                // Stored as typed, with variables unexpanded; only the existence check uses the
                // expanded path.
                target = ProgramBox.Text.Trim().Trim('"');
                if (!File.Exists(Environment.ExpandEnvironmentVariables(target)))
                    error = Strings.ActionEditor_ErrProgram;
                break;
            case TaskActionKind.StopService or TaskActionKind.StartService:
                // A picked row gives the service name; typed text is used as it is.
                target = (ServiceBox.SelectedItem as ServiceItem)?.Name ?? ServiceBox.Text.Trim();
                if (target.Length == 0)
                    error = Strings.ActionEditor_ErrService;
                // An action cannot stop the program's own service.
                else if (kind == TaskActionKind.StopService
                    && string.Equals(target, "SelvaFen", StringComparison.OrdinalIgnoreCase))
                    error = Strings.ActionEditor_ErrOwnService;
                break;
            case TaskActionKind.CloseProgram:
                target = CloseBox.Text.Trim().Trim('"');
                // A path with no file name, such as "C:\dir\", is rejected.
                if (Path.GetFileNameWithoutExtension(target).Length == 0)
                    error = Strings.ActionEditor_ErrClose;
                else
                    target = Path.GetFileName(target); // the target is a name never a path
                break;
        }
        var minutes = 0;
        // Power kinds skip the timeout check and always store 30 below.
        if (error is null && !TaskAction.IsPowerKind(kind)
            && (!int.TryParse(TimeoutBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out minutes)
                || minutes is < 1 or > TaskAction.MaxMinutes))
            error = string.Format(Strings.ActionEditor_ErrTimeout, TaskAction.MaxMinutes);
        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Action = new TaskAction
        {
            Kind = kind,
            Target = target,
            Arguments = kind == TaskActionKind.RunProgram ? ArgumentsBox.Text.Trim() : "",
            TimeoutMinutes = TaskAction.IsPowerKind(kind) ? 30 : minutes,
            Force = kind == TaskActionKind.CloseProgram && (ForceBox.IsChecked == true),
            StopOnFailure = !_after && StopBox.IsChecked == true,
            OnlyIfSucceeded = _after && ((Choice<bool>)WhenBox.SelectedItem).Value,
        };
        // Action is replaced only here; on cancel it stays the given action, or the RunProgram
        // default for a new one.
        DialogResult = true;
    }
}
