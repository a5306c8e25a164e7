using System.IO;
using SelvaFen.App.Resources;
using SelvaFen.Core.Engine;

namespace SelvaFen.App;

/// <summary>The kind of place a path is on, as an icon-font glyph and its words: a network share, a removable
/// drive, or a local disk.</summary>
internal static class SourceIcon
{
    private const string NetworkGlyph = "\uE8CE";
    private const string RemovableGlyph = "\uE88E";
    private const string LocalGlyph = "\uEDA2";

    public static string DestinationGlyph(string path) => KindOf(path) switch
    {
        Kind.Network => NetworkGlyph,
        Kind.Removable => RemovableGlyph,
        Kind.Local => LocalGlyph,
        _ => "",
    };

    public static string DestinationLabel(string path) => KindOf(path) switch
    {
        Kind.Network => Strings.Destination_Network,
        Kind.Removable => Strings.Destination_Removable,
        Kind.Local => Strings.Destination_Local,
        _ => "",
    };

    private const string FolderGlyph = "\uE8B7";
    private const string FileGlyph = "\uE8A5";

    /// <summary>A source's glyph: a share, a removable drive, a whole drive, a file or a folder.</summary>
    public static string SourceGlyph(string path) => SourceKind(path) switch
    {
        Kind.Network => NetworkGlyph,
        Kind.Removable => RemovableGlyph,
        Kind.Drive => LocalGlyph,
        Kind.File => FileGlyph,
        _ => FolderGlyph,
    };

    public static string SourceLabel(string path) => SourceKind(path) switch
    {
        Kind.Network => Strings.Source_Network,
        Kind.Removable => Strings.Source_Removable,
        Kind.Drive => Strings.Source_Drive,
        Kind.File => Strings.Source_File,
        _ => Strings.Source_Folder,
    };

    private enum Kind { None, Network, Removable, Local, Drive, File }

    /// <summary>
    /// Only a path that is local can be a whole drive or a file; a share or a removable drive keeps
    /// its own kind even when it names a file.
    /// </summary>
    private static Kind SourceKind(string path) => KindOf(path) switch
    {
        Kind.Local when Path.GetPathRoot(path) is { Length: > 0 } root
                        && root.TrimEnd('\\', '/') == path.Trim().TrimEnd('\\', '/') => Kind.Drive,
        Kind.Local when PathProbe.FileExists(path) => Kind.File,
        var kind => kind,
    };

    private static Kind KindOf(string path)
    {
        // Blank gives None: a destination then has no glyph and no words, while a source falls
        // through to the folder kind.
        if (string.IsNullOrWhiteSpace(path)) return Kind.None;
        // Shares are recognised before the drive is looked up, so a share's root never reaches
        // DriveInfo.
        if (DestinationCheck.IsNetworkPath(path)) return Kind.Network;
        try
        {
            // A path without a root gives Local without asking for the drive type.
            return Path.GetPathRoot(path) is { Length: > 0 } root && new DriveInfo(root).DriveType == DriveType.Removable
                ? Kind.Removable
                : Kind.Local;
        }
        catch (ArgumentException)
        {
            return Kind.Local; // a path still being typed
        }
    }
}
