/*
 * Runs the agent as a single instance per session: a named mutex makes later launches return at
 * once. Exceptions on the UI thread are logged rather than shown, and AgentContext drives the
 * message loop.
 */
namespace SelvaFen.Agent;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using var mutex = new Mutex(initiallyOwned: true, @"Local\VeltaLix", out var createdNew);
        if (!createdNew) return;
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => AgentFiles.LogError(e.Exception);
        Application.Run(new AgentContext());
    }
}
