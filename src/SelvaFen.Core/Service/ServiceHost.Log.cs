namespace SelvaFen.Core.Service;

public sealed partial class ServiceHost
{
    /// <summary>The service's log, in the data folder.</summary>
    private const string LogName = "service.log";

    /// <summary>The log before the last roll-over; the one before that is dropped.</summary>
    private const string OldLogName = "service.old.log";

    /// <summary>
    /// Adds a line to the service's log; once the log has reached <see cref="MaxLogBytes"/> it is set aside as
    /// <see cref="OldLogName"/> and a new one begun. A log that cannot be written is no reason to stop the service.
    /// </summary>
    private void Log(string message)
    {
        lock (_logGate)
        {
            try
            {
                var path = Path.Combine(_runner.Paths.Folder, LogName);
                if (File.Exists(path) && new FileInfo(path).Length >= MaxLogBytes)
                {
                    File.Move(path, Path.Combine(_runner.Paths.Folder, OldLogName), overwrite: true);
                }

                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Nowhere better to tell it.
            }
        }
    }
}
