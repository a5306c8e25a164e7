using System.ComponentModel;
using System.Diagnostics;

namespace SelvaFen.App;

/// <summary>Shows a folder, or a file selected in its folder, in Windows Explorer.</summary>
internal static class Explorer
{
    public static void OpenFolder(string path) => Start($"\"{path}\"");

    public static void Select(string path) => Start($"/select,\"{path}\"");

    // Through explorer.exe, like the rest of the program; a missing Explorer shows nothing rather than failing.
    private static void Start(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
        }
    }
}
