using System.Management;
using System.Runtime.InteropServices;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Engine;

/// <summary>What opening a BitLocker destination came to: whether it can be used now, whether
/// this opening unlocked it, and the event code (BitLocker*) with its detail.</summary>
public sealed record BitLockerOpening(bool Usable, bool UnlockedNow, string Code, string? Detail);

/// <summary>
/// Opens BitLocker destinations with their saved passwords and remembers which drives it
/// unlocked, so exactly those are locked again afterwards.
/// </summary>
public sealed class BitLockerDrives
{
    private readonly List<string> _unlocked = [];

    /// <summary>The drives this instance unlocked and has not locked again.</summary>
    public IReadOnlyCollection<string> Unlocked => _unlocked;

    /// <summary>Unlocks the destination's drive if it is locked. Null when the destination is
    /// not on a drive of this computer (a share), where BitLocker has nothing to do.</summary>
    public BitLockerOpening? Open(string destination, BitLockerUnlock unlock)
    {
        // Without BitLocker the destination is usable only if its volume can be read. Nothing is
        // recorded as unlocked, so LockAll has nothing to lock.
        if (!BitLocker.IsSupported)
            return new(ReachesRoot(destination), false, "BitLockerUnsupported", null);
        // A path that is not on a drive of this computer gets null, not an opening.
        if (BitLocker.DriveOf(destination) is not { } drive) return null;

        // Every state listed here returns. Any other state goes on to the unlock below.
        switch (BitLocker.GetState(drive))
        {
            case BitLockerState.Unsupported:
                return new(ReachesRoot(destination), false, "BitLockerUnsupported", drive);
            case BitLockerState.NoDrive:
                return new(false, false, "BitLockerUnlockFailed", drive);
            case BitLockerState.PlainDrive:
                return new(true, false, "BitLockerNotEncrypted", drive);
            case BitLockerState.Unlocked:
                return new(true, false, "BitLockerAlreadyUnlocked", drive);
        }

        var password = SecretProtector.Unprotect(unlock.ProtectedPassword);
        // An empty password is never sent to the drive.
        if (password.Length == 0) return new(false, false, "BitLockerNoPassword", drive);
        try
        {
            var code = BitLocker.Unlock(drive, password);
            // The wrong password is told apart from other failures, so the event can name the
            // password as the cause.
            if (code == BitLocker.WrongPassword) return new(false, false, "BitLockerWrongPassword", drive);
            // Other non-zero results keep their code as eight hex digits, e.g. 42 shows as
            // 0x0000002A.
            if (code != 0) return new(false, false, "BitLockerUnlockFailed", $"{drive} (0x{code:X8})");
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException or IOException)
        {
            return new(false, false, "BitLockerUnlockFailed", $"{drive}: {e.Message}");
        }

        // Only a drive unlocked by this call is recorded, so LockAll never locks a drive that was
        // open before.
        _unlocked.Add(drive);
        return new(true, true, "BitLockerUnlocked", drive);
    }

    /// <summary>Locks every drive this instance unlocked. A drive that stays open (a program
    /// uses it) comes with its error, and is still counted as unlocked.</summary>
    public List<(string Drive, string? Error)> LockAll()
    {
        var results = new List<(string Drive, string? Error)>();
        // Loops over a copy, because a drive that locks is removed from _unlocked inside the loop.
        foreach (var drive in _unlocked.ToList())
        {
            string? error;
            try
            {
                var code = BitLocker.Lock(drive);
                error = code == 0 ? null : $"0x{code:X8}";
            }
            catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException or IOException)
            {
                error = e.Message;
            }
            // A drive that failed to lock stays in the list, so a later LockAll tries it again.
            if (error is null) _unlocked.Remove(drive);
            results.Add((drive, error));
        }
        return results;
    }

    /// <summary>Whether the volume the destination lies on can be read.</summary>
    private static bool ReachesRoot(string destination)
    {
        try
        {
            return Path.GetPathRoot(Path.GetFullPath(destination)) is { Length: > 0 } root && Directory.Exists(root);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
