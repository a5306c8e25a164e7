using System.ComponentModel;

namespace SelvaFen.Core.Engine;

/// <summary>
/// Turns a failure into the code the log and the restore window show (each one an event code).
/// The exception's type decides first; the Windows error code inside it decides the rest.
/// </summary>
public static class ErrorClassifier
{
    /// <summary>
    /// Order matters. PathTooLong, FileNotFound, DirectoryNotFound and DriveNotFound are all
    /// IOExceptions, so they must come before the IOException case.
    /// </summary>
    public static string Classify(Exception e) => e switch
    {
        PathTooLongException => "PathTooLong",
        FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException => "NotFound",
        UnauthorizedAccessException => "AccessDenied",
        Win32Exception win32 => ByCode(win32.NativeErrorCode) ?? "UnexpectedError",
        IOException io => ByHResult(io.HResult) ?? "UnexpectedError",
        _ => "UnexpectedError",
    };

    /// <summary>Whether the failure is the destination's rather than one file's, so that going
    /// on with the next file is pointless.</summary>
    public static bool IsFatal(string code) =>
        code is "DiskFull" or "NetworkPathNotFound" or "NetworkError" or "NetworkCredentialsRejected";

    private static string? ByHResult(int hresult)
    {
        // Windows wraps its error codes as 0x8007xxxx; elsewhere the number is the system's errno.
        if ((hresult & 0xFFFF0000) == 0x80070000) return ByCode(hresult & 0xFFFF);
        // On Windows, an HResult not of the 0x8007xxxx form carries no Windows error code, so it
        // stays unclassified.
        if (OperatingSystem.IsWindows()) return null;
        return hresult switch
        {
            28 or 122 => "DiskFull",        // ENOSPC, EDQUOT
            36 => "PathTooLong",            // ENAMETOOLONG
            16 or 26 => "FileInUse",        // EBUSY, ETXTBSY
            5 => "ReadError",               // EIO
            _ => null,
        };
    }

    /// <summary>
    /// Windows error codes. An unknown code gives null, and Classify then falls back to
    /// UnexpectedError.
    /// </summary>
    private static string? ByCode(int code) => code switch
    {
        2 or 3 or 15 or 21 => "NotFound",
        5 or 19 => "AccessDenied",
        32 or 33 => "FileInUse",
        39 or 112 or 1295 => "DiskFull",
        206 => "PathTooLong",
        23 or 25 or 27 or 30 or 1117 => "ReadError",
        51 or 53 or 67 or 1222 => "NetworkPathNotFound",
        54 or 59 or 64 or 121 or 1231 or 1232 or 1236 or 2250 => "NetworkError",
        86 or 1219 or 1326 or 1327 or 1330 or 1331 or 1909 => "NetworkCredentialsRejected",
        _ => null,
    };
}
