/*
 * Says whether weights are entered directly or come from Ahp.
 */
namespace MelvaNia.Core
{
    public enum WeightSource
    {
        Direct,
        Ahp
    }
}
