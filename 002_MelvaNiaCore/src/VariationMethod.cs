/*
 * Chooses how an input is varied: actual min and max, percent change, or actual change.
 */
namespace MelvaNia.Core
{
    public enum VariationMethod
    {
        ActualMinMax,
        PercentChange,
        ActualChange
    }
}
