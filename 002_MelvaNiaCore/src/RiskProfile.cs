/*
 * Summarizes discrete payoff–probability pairs into a weighted mean, payoff range and standard
 * deviation, all computed once in the constructor.
 */
namespace MelvaNia.Core;

/// <summary>Kockázati profil — várható érték, szélsőértékek és szórás</summary>
public sealed class RiskProfile
{
    public IReadOnlyList<RiskProfileEntry> Entries { get; }
    public double ExpectedValue { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public double StandardDeviation { get; }

    public RiskProfile(IReadOnlyList<RiskProfileEntry> entries)
    {
        Entries = entries ?? throw new ArgumentNullException(nameof(entries));

        // Empty input would make Min and Max throw.
        if (entries.Count == 0)
            throw new ArgumentException("Risk profile must have at least one entry.", nameof(entries));

        // Probabilities are not normalized; e.g. (100, 0.5) and (0, 0.5) give 50.
        ExpectedValue = entries.Sum(e => e.Probability * e.Payoff);
        Minimum = entries.Min(e => e.Payoff);
        Maximum = entries.Max(e => e.Payoff);

        // Standard deviation
        double variance = entries.Sum(e => e.Probability * Math.Pow(e.Payoff - ExpectedValue, 2));
        // Relies on ExpectedValue being assigned first; the example gives variance 2500, deviation
        // 50.
        StandardDeviation = Math.Sqrt(variance);
    }
}

/// <summary>A kockázati profilt alkotó kifizetés-valószínűség páros egy eleme</summary>
public sealed record RiskProfileEntry(double Payoff, double Probability);
