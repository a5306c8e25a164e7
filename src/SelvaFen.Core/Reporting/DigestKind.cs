namespace SelvaFen.Core.Reporting;

/// <summary>The summary e-mails sent on a timetable. Stored by name.</summary>
public enum DigestKind { Daily, Weekly }
