namespace SelvaFen.Core.Service;

/// <summary>
/// NotInstalled comes first, so it is the default value of an unset field.
/// </summary>
public enum ServiceState { NotInstalled, Stopped, Starting, Stopping, Running }
