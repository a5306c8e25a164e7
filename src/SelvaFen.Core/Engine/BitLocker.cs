using System.Management;
using System.Runtime.InteropServices;

namespace SelvaFen.Core.Engine;

/// <summary>What a drive is as far as BitLocker goes.</summary>
public enum BitLockerState { Unsupported, NoDrive, PlainDrive, Unlocked, Locked }

/// <summary>
/// BitLocker drives through WMI (Win32_EncryptableVolume). It needs Windows with BitLocker, and
/// an administrator to read or change a drive; elsewhere nothing is supported.
/// </summary>
public static class BitLocker
{
    private const string Namespace = @"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption";

    /// <summary>The error unlocking with a wrong password gives (FVE_E_FAILED_AUTHENTICATION).</summary>
    internal const uint WrongPassword = 0x80310027;

    /// <summary>
    /// Lazy, so the namespace is probed only once per process.
    /// </summary>
    private static readonly Lazy<bool> Supported = new(() =>
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            new ManagementScope(Namespace).Connect();
            return true;
        }
        catch (ManagementException e)
        {
            // Without BitLocker the namespace is missing; without rights it is only closed.
            return e.ErrorCode != ManagementStatus.InvalidNamespace;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or COMException)
        {
            // Access denied still means the namespace exists, so BitLocker is present and only
            // rights are missing.
            return true;
        }
    });

    /// <summary>Whether BitLocker can be managed on this computer.</summary>
    public static bool IsSupported => Supported.Value;

    /// <summary>The drive ("E:") of a local drive path; null for a share, a mapped network drive
    /// or anything else.</summary>
    public static string? DriveOf(string path)
    {
        path = path.Trim();
        if (path.Length < 2 || path[1] != ':' || !char.IsAsciiLetter(path[0])) return null;
        // Accepts "E:" and "E:\..." but rejects drive-relative "E:foo".
        if (path.Length > 2 && path[2] is not ('\\' or '/')) return null;
        return NetworkLogon.IsNetworkPath(path) ? null : char.ToUpperInvariant(path[0]) + ":";
    }

    public static BitLockerState GetState(string drive)
    {
        if (!IsSupported) return BitLockerState.Unsupported;
        try
        {
            using var volume = Volume(drive);
            if (volume is null)
                return Directory.Exists(drive + "\\") ? BitLockerState.PlainDrive : BitLockerState.NoDrive;
            // In Win32_EncryptableVolume, LockStatus 1 means locked, and ConversionStatus 0 means
            // fully decrypted.
            if (Call(volume, "GetLockStatus", "LockStatus") == 1) return BitLockerState.Locked;
            return Call(volume, "GetConversionStatus", "ConversionStatus") == 0
                ? BitLockerState.PlainDrive : BitLockerState.Unlocked;
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            // WMI failures read as unsupported rather than escaping to the caller.
            return BitLockerState.Unsupported;
        }
    }

    /// <summary>Unlocks a locked drive; 0 on success, else the error BitLocker gives.</summary>
    internal static uint Unlock(string drive, string password)
    {
        using var volume = Volume(drive) ?? throw new IOException($"{drive} is not a BitLocker drive.");
        using var input = volume.GetMethodParameters("UnlockWithPassphrase");
        input["Passphrase"] = password;
        using var output = volume.InvokeMethod("UnlockWithPassphrase", input, null);
        return Convert.ToUInt32(output["ReturnValue"]);
    }

    /// <summary>Locks a drive again, unless a program is using it; 0 on success.</summary>
    internal static uint Lock(string drive)
    {
        using var volume = Volume(drive) ?? throw new IOException($"{drive} is not a BitLocker drive.");
        using var input = volume.GetMethodParameters("Lock");
        // Without a forced dismount the lock fails while files are open, instead of cutting
        // programs off.
        input["ForceDismount"] = false;
        using var output = volume.InvokeMethod("Lock", input, null);
        return Convert.ToUInt32(output["ReturnValue"]);
    }

    private static ManagementObject? Volume(string drive)
    {
        using var searcher = new ManagementObjectSearcher(Namespace,
            $"SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='{drive.TrimEnd('\\')}'");
        using var results = searcher.Get();
        return results.Cast<ManagementObject>().FirstOrDefault();
    }

    private static uint Call(ManagementObject volume, string method, string result)
    {
        using var output = volume.InvokeMethod(method, null, null);
        var code = Convert.ToUInt32(output["ReturnValue"]);
        // The unchecked cast keeps the HRESULT bits: 0x80310027 is above int.MaxValue and becomes
        // a negative int instead of overflowing.
        if (code != 0) throw new COMException($"{method} failed.", unchecked((int)code));
        return Convert.ToUInt32(output[result]);
    }
}
