/*
 * Bundles what WindowsService.Details learns about the service into one immutable value.
 */
namespace SelvaFen.Core.Service;

/// <summary>
/// StartMode and ExePath stay null when the service is not installed or its registry key cannot be
/// read.
/// </summary>
public sealed record ServiceDetails(ServiceState State, string? StartMode, string? ExePath);
