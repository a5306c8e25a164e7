using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SelvaFen.Core.Running;

/// <summary>
/// Sesiones interactivas de Windows y ejecución dentro de ellas. Cuando el motor corre
/// como servicio está en Session 0, que no tiene escritorio: por eso la corrida y la
/// pregunta se lanzan en la sesión del usuario conectado.
/// </summary>
internal static class UserSessions
{
    private const int WTSActive = 0;
    private const uint CreateNoWindow = 0x08000000;
    private const int WaitMilliseconds = 30000;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version,
        out nint info, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSSendMessage(nint server, int sessionId,
        string title, int titleLength, string message, int messageLength,
        uint style, int timeout, out int response, bool wait);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string? application,
        StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint flags, nint environment, string? currentDirectory,
        ref STARTUPINFO startup, out PROCESS_INFORMATION information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment,
        nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll,
        ref TOKEN_PRIVILEGES state, int length, nint previous, nint returnLength);

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool force, bool disableWakeEvents);

    [DllImport("powrprof.dll")]
    private static extern bool IsPwrHibernateAllowed();

    /// <summary>Id del botón «Sí» de la pregunta, para quien interprete la respuesta.</summary>
    public const int IdOk = 1;

    /// <summary>Id del botón «No» de la pregunta.</summary>
    public const int IdCancel = 2;

    /// <summary>
    /// Respuesta que devuelve el sistema cuando la pregunta se queda sin contestar.
    /// Es un valor reservado por Windows, no un botón: no debe coincidir con <see cref="IdOk"/>
    /// ni con <see cref="IdCancel"/>, o interpretarlo como «no» haría cancelar un apagado
    /// programado mientras nadie estuviera frente a la pantalla.
    /// </summary>
    public const int IdTimeout = 32000;

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State;
    }

    /// <summary>
    /// Identificadores de las sesiones de escritorio conectadas en este momento.
    /// </summary>
    public static List<int> Active()
    {
        List<int> result = [];
        // On failure the list is empty, so callers see "no user" rather than an error.
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out nint info, out int count))
        {
            return result;
        }
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int index = 0; index < count; index++)
            {
                WTS_SESSION_INFO session = Marshal.PtrToStructure<WTS_SESSION_INFO>(
                    info + index * size);
                // Only sessions with a logged-on, connected user count; disconnected ones are
                // skipped. Session 0 is excluded because it has no desktop.
                if (session.State == WTSActive && session.SessionId != 0)
                {
                    result.Add(session.SessionId);
                }
            }
        }
        finally
        {
            WTSFreeMemory(info);
        }
        return result;
    }

    private const uint MbOkCancel = 0x00000001;
    private const uint MbIconWarning = 0x00000030;
    private const uint MbSetForeground = 0x00010000;
    private const uint MbTopmost = 0x00040000;

    /// <summary>
    /// Pregunta «¿Sí o No?» en la pantalla del usuario y devuelve su respuesta, o
    /// <see cref="IdTimeout"/> si nadie contesta a tiempo (valor del sistema: ni «sí», ni «no»).
    /// Es bloqueante: el llamador debe estar en un hilo propio. Si no se puede llegar
    /// a la sesión, devuelve 0, que no corresponde a ningún botón.
    /// </summary>
    public static int Ask(int session, string title, string message, int timeoutSeconds)
    {
        // WTSSendMessage takes lengths in bytes, not characters, and .NET strings are UTF-16, so
        // each character counts twice: a 6-character title is passed as 12. With wait set to true
        // the call blocks until a button is pressed or timeoutSeconds run out.
        if (!WTSSendMessage(nint.Zero, session, title, title.Length * 2,
            message, message.Length * 2,
            MbOkCancel | MbIconWarning | MbSetForeground | MbTopmost,
            timeoutSeconds, out int response, true))
        {
            return 0;
        }
        return response;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize;
        public int dwXCountChars, dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Ejecuta un programa en la sesión del usuario y espera hasta que termine o
    /// agote el plazo. Devuelve su código de salida, o <c>null</c> si no se pudo
    /// lanzar, se agotó el plazo o se canceló (ct). Es bloqueante: llamar desde un
    /// hilo propio.
    ///
    /// Si la sesión pedida es la del propio proceso, lo lanza por el camino común;
    /// si no, lo crea con el token del usuario en su escritorio y con su entorno.
    /// </summary>
    public static int? RunAndWait(int session, string exe, string arguments,
        TimeSpan timeout, CancellationToken ct)
    {
        if (session == Process.GetCurrentProcess().SessionId)
        {
            Process? process;
            try
            {
                process = System.Diagnostics.Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false });
            }
            catch (Exception error) when (error is Win32Exception or IOException)
            {
                return null;
            }
            if (process is null)
            {
                return null;
            }
            using (process)
            using (ct.Register(() => TryKill(process)))
            {
                if (!process.WaitForExit(timeout))
                {
                    TryKill(process);
                    return null;
                }
                // The cancellation callback kills the process, which makes WaitForExit return
                // true. The token is checked so a cancelled run yields null rather than the exit
                // code of the kill.
                return !ct.IsCancellationRequested
                    ? process.ExitCode
                    : (int?)null;
            }
        }
        // WTSQueryUserToken succeeds only for a caller holding SeTcbPrivilege, as a service
        // running as LocalSystem does. Otherwise it fails and the run returns null.
        if (!WTSQueryUserToken(session, out nint userToken))
        {
            return null;
        }
        nint environment = nint.Zero;
        try
        {
            // CreateEnvironmentBlock returns a Unicode block, so the Unicode flag is passed only
            // when a block exists. Without one, the new process gets this process's environment
            // instead of the user's.
            bool hasEnvironment = CreateEnvironmentBlock(out environment, userToken, false);
            // winsta0\default is the interactive user's desktop, so windows of the new process
            // appear there.
            STARTUPINFO startup = new()
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default"
            };
            // The executable is quoted so a path with spaces is read as one program. The arguments
            // go through as they are. A StringBuilder is used because CreateProcessAsUser may
            // write into the command-line buffer.
            StringBuilder commandLine = new($"\"{exe}\" {arguments}");
            // With application null, the program is taken from the command line. The working
            // directory is the executable's own folder.
            if (!CreateProcessAsUser(userToken, null, commandLine,
                nint.Zero, nint.Zero, false, hasEnvironment ? CreateUnicodeEnvironment : 0,
                hasEnvironment ? environment : nint.Zero, Path.GetDirectoryName(exe), ref startup, out PROCESS_INFORMATION process))
            {
                return null;
            }
            try
            {
                using (ct.Register(() => TerminateProcess(process.hProcess, 0)))
                {
                    // El plazo se acota por debajo de INFINITE para que nunca espere sin fin.
                    if (WaitForSingleObject(process.hProcess, (uint)Math.Clamp(timeout.TotalMilliseconds, 0, uint.MaxValue - 1.0)) != 0)
                    {
                        // Any result other than WAIT_OBJECT_0, whether a timeout or a failed wait,
                        // ends the process so it does not keep running unattended.
                        TerminateProcess(process.hProcess, 0);
                        return null;
                    }
                }
                // A cancellation ends the process, so the wait above still returns 0. Checking the
                // token here turns that into null instead of the exit code 0 set by
                // TerminateProcess.
                return ct.IsCancellationRequested || !GetExitCodeProcess(process.hProcess, out uint exitCode)
                    ? null
                    : (int)exitCode;
            }
            finally
            {
                // The handles are closed on every path. This does not end the process; only
                // TerminateProcess does.
                CloseHandle(process.hProcess);
                CloseHandle(process.hThread);
            }
        }
        finally
        {
            if (environment != nint.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }
            // The token is always closed; the environment block is destroyed only if it was
            // created.
            CloseHandle(userToken);
        }
    }

    private static void TryKill(Process process)
    {
        // Kill throws if the process already exited, which can happen when cancellation races with
        // a normal exit; both cases are ignored.
        try { process.Kill(); } catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
    }

    /// <summary>
    /// Ejecuta un programa sin ventana en la sesión del usuario (como él, en su escritorio)
    /// y espera a que termine. Dentro de la propia sesión usa el lanzamiento normal.
    /// Devuelve si terminó dentro del plazo de espera.
    /// </summary>
    public static bool RunHidden(int session, string exe, string arguments)
    {
        // Código ya en la sesión interactiva: el proceso normal basta.
        if (session == Process.GetCurrentProcess().SessionId)
        {
            ProcessStartInfo startInfo = new(exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process? process = Process.Start(startInfo);
            // Process.Start can return null; that counts as not finished. After 30 s the wait
            // gives up and returns false.
            return process?.WaitForExit(WaitMilliseconds) ?? false;
        }

        if (!WTSQueryUserToken(session, out nint token))
        {
            return false;
        }
        try
        {
            STARTUPINFO startup = new()
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default"
            };
            StringBuilder commandLine = new($"\"{exe}\" {arguments}");
            if (!CreateProcessAsUser(token, null, commandLine, nint.Zero, nint.Zero, false,
                CreateNoWindow, nint.Zero, null, ref startup, out PROCESS_INFORMATION info))
            {
                return false;
            }
            try
            {
                // True only for WAIT_OBJECT_0, meaning the process ended within 30 s.
                return WaitForSingleObject(info.hProcess, WaitMilliseconds) == 0;
            }
            finally
            {
                CloseHandle(info.hProcess);
                CloseHandle(info.hThread);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Pack = 4 puts the Luid at offset 4, right after the count, as in the native layout where a
    /// LUID is two 32-bit halves. Default packing would push the long to offset 8. The struct holds
    /// exactly one privilege, so PrivilegeCount must stay 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    /// <summary>
    /// Pasa el equipo a suspensión (o hibernación) de forma programada.
    /// </summary>
    public static bool Suspend(bool hibernate)
    {
        EnableShutdownPrivilege();
        // With force and disableWakeEvents false, wake timers can still bring the machine back.
        return SetSuspendState(hibernate, false, false);
    }

    /// <summary>
    /// Si el equipo admite hibernación. La suspensión casi siempre se permite; la
    /// hibernación depende del hardware y de si está activada en el sistema.
    /// </summary>
    public static bool HibernationAvailable()
    {
        return IsPwrHibernateAllowed();
    }

    private static void EnableShutdownPrivilege()
    {
        const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        const uint TOKEN_QUERY = 0x0008;
        const uint SE_PRIVILEGE_ENABLED = 0x00000002;

        if (!OpenProcessToken(Process.GetCurrentProcess().Handle,
            TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out nint token))
        {
            return;
        }
        try
        {
            if (LookupPrivilegeValue(null, "SeShutdownPrivilege", out long luid))
            {
                TOKEN_PRIVILEGES state = new()
                {
                    PrivilegeCount = 1,
                    Luid = luid,
                    Attributes = SE_PRIVILEGE_ENABLED
                };
                // The previous state is not requested and the result is ignored. If the privilege
                // could not be enabled, SetSuspendState fails and Suspend returns false.
                AdjustTokenPrivileges(token, false, ref state, 0, nint.Zero, nint.Zero);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
