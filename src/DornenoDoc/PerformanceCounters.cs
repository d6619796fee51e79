using System;
using System.Diagnostics;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Performance counters of the application: measured times are traced when profiling is on.
    /// </summary>
    public class PerformanceCounters
    {
        /// <summary>
        /// The counters.
        /// </summary>
        public enum DornenoPerformanceCounterType
        {
            /// <summary>Time to create the next activities of a workflow.</summary>
            Furturama = 0
        }

        private App m_App;

        /// <summary>
        /// Creates the performance counters of an application.
        /// </summary>
        public PerformanceCounters(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Submits a measured time to a counter; traced when Config.IsProfiling is set.
        /// </summary>
        public void SubmitTimespanToPerformanceCounter(DornenoPerformanceCounterType eCounter, TimeSpan tsDuration)
        {
            if (m_App.Config.IsProfiling)
            {
                Trace.WriteLine(string.Format("{0}: {1} ms", eCounter, tsDuration.TotalMilliseconds), "PERFORMANCE");
            }
        }
    }
}
