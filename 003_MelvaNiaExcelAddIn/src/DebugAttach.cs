using System.Diagnostics;
namespace MelvaNia.ExcelAddIn
{
    /// <summary>
    /// Helper activity bei Fehlern hilft, rechtzeitig in den Debugger zu gehen.
    /// </summary>
    public static class DebugAttach
    {
        /// <summary>
        /// Blocks the calling thread for up to millisecondsTimeout, polling every 200 ms; zero or a
        /// negative timeout skips the wait and only breaks if a debugger is already attached.
        /// </summary>
        public static void WaitForDebugger(int millisecondsTimeout = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!Debugger.IsAttached && sw.ElapsedMilliseconds < millisecondsTimeout)
            {
                System.Threading.Thread.Sleep(200);
            }
            if (Debugger.IsAttached)
            {
                // Reached only when a debugger attached in time; after a timeout execution
                // continues without stopping.
                Debugger.Break();
            }
        }
    }
}
