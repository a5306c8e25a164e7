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

    private enum Kind { None, Network, Removable, Local }

    private static Kind KindOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Kind.None;
        if (DestinationCheck.IsNetworkPath(path)) return Kind.Network;
        try
        {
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
