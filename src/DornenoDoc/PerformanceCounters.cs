using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Performance counters of the application, kept in memory: per counter the number of
    /// measured times and their total.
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
        private readonly Dictionary<DornenoPerformanceCounterType, TimeSpan> m_Totals = new Dictionary<DornenoPerformanceCounterType, TimeSpan>();
        private readonly Dictionary<DornenoPerformanceCounterType, long> m_Counts = new Dictionary<DornenoPerformanceCounterType, long>();

        /// <summary>
        /// Creates the performance counters of an application.
        /// </summary>
        public PerformanceCounters(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Adds a measured time to a counter; traced when Config.IsProfiling is set.
        /// </summary>
        public void SubmitTimespanToPerformanceCounter(DornenoPerformanceCounterType eCounter, TimeSpan tsDuration)
        {
            lock (m_Totals)
            {
                TimeSpan tsTotal;
                long iCount;
                m_Totals.TryGetValue(eCounter, out tsTotal);
                m_Counts.TryGetValue(eCounter, out iCount);
                m_Totals[eCounter] = tsTotal + tsDuration;
                m_Counts[eCounter] = iCount + 1;
            }
            if (m_App.Config.IsProfiling)
            {
                Trace.WriteLine(string.Format("{0}: {1} ms", eCounter, tsDuration.TotalMilliseconds), "PERFORMANCE");
            }
        }

        /// <summary>
        /// The number of times measured on a counter and their total.
        /// </summary>
        public long GetCounter(DornenoPerformanceCounterType eCounter, out TimeSpan tsTotal)
        {
            lock (m_Totals)
            {
                long iCount;
                m_Totals.TryGetValue(eCounter, out tsTotal);
                m_Counts.TryGetValue(eCounter, out iCount);
                return iCount;
            }
        }
    }
}
