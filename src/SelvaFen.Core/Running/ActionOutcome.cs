using System;
using System.Collections.Generic;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Running
{
    /// <summary>
    /// What a task action returned: whether it succeeded, and a detail for the log.
    /// </summary>
    public sealed record ActionOutcome(bool Succeeded, string? Detail);

    /// <summary>
    /// The dependent services that were stopped along with a service, so that restoring the
    /// service can restart exactly those.
    /// </summary>
    public sealed class StoppedServices
    {
        internal void Record(string service, List<string> dependents)
        {
            // A service with no dependents leaves no entry, and a new record replaces an older
            // one.
            if (dependents.Count > 0) _dependents[service] = dependents;
        }

        /// <summary>
        /// Taking removes the entry, so a second restore of the same service restarts nothing.
        /// </summary>
        internal List<string> Take(string service) =>
            _dependents.Remove(service, out var dependents) ? dependents : [];

        /// <summary>
        /// Keyed by service name, compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, List<string>> _dependents =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
