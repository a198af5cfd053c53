/*
 * Immutable positional record grouping five numeric results, a recommendation string and a
 * read-only list of SignalDetail entries.
 */
using System.Collections.Generic;

namespace MelvaNia.Core
{
    /// <summary>
    /// Record equality compares SignalDetails by list reference, so equal contents in separate
    /// lists compare unequal.
    /// </summary>
    public sealed record EVIIResult(
        double PriorEV,
        double EVPI,
        double EVII,
        double TestCost,
        double NetValue,
        string Recommendation,
        IReadOnlyList<SignalDetail> SignalDetails);
}
