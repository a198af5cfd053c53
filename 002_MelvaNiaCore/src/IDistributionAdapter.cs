/*
 * Contract wrapping a probability distribution: sampling with a caller-supplied Random, its
 * moments, CDF, inverse CDF, PDF and named parameters.
 */
namespace MelvaNia.Core
{
    public interface IDistributionAdapter
    {
        string DistributionName { get; }
        double Sample(Random rng);
        double ExpectedValue { get; }
        double Variance { get; }
        double CDF(double x);
        double InverseCDF(double p);
        IDictionary<string, double> Parameters { get; }
        double PDF(double x);
    }
}
