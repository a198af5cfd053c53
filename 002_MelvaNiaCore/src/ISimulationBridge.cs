namespace MelvaNia.Core
{
    /// <summary>
    /// Optional simulation back end; check IsAvailable before using it.
    /// </summary>
    public interface ISimulationBridge
    {
        bool IsAvailable { get; }

        IDistributionAdapter CreateDistribution(string distributionSpec);

        SimulationResult RunSimulation(SimulationRequest request);

        /// <summary>Stops any currently running simulation. Safe to call when no simulation is running.</summary>
        void StopSimulation();
    }
}
