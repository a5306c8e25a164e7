namespace SelvaFen.Core.Engine;

/// <summary>
/// A rule in parts, for the editor to put in words.
/// </summary>
/// <param name="Text">The rule as written.</param>
/// <param name="Part">The name, start of name, extension or mask the rule asks for.</param>
/// <param name="Parent">The folder a path rule looks in ("" for names and relative paths).</param>
/// <param name="AnyDepth">The rule applies at any depth of the sources.</param>
/// <param name="Deeper">What a path rule matches further down, below a ** step, when that is
/// more than one name.</param>
/// <param name="FoldersStayEmpty">The rule takes every file of the folders it names, but not
/// the folders.</param>
public sealed record RuleExplanation(RuleMeaning Meaning, string Text, string Part, string Parent,
    bool AnyDepth, string? Deeper, bool FoldersStayEmpty);
