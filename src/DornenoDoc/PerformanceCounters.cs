using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Performance counters of the application.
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
        /// Adds a measured time to a counter.
        /// </summary>
        public void SubmitTimespanToPerformanceCounter(DornenoPerformanceCounterType eCounter, TimeSpan tsDuration)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
