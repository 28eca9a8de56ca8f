/*
 * Measures how often Count is called. Calls are tallied within a period, and once at least
 * m_period seconds have passed since the period began, the rate is stored and a new period starts.
 */
using System.Diagnostics;

namespace FenmeNia
{
    /// <summary>
    /// Counts events and gives their average rate over the last whole period (in seconds).
    /// </summary>
    public class FrequencyCounter
    {
        static Stopwatch g_clock = Stopwatch.StartNew();
        float m_period;
        /// <summary>
        /// -1 marks that nothing has been counted yet; the first Count starts the period at its own
        /// time.
        /// </summary>
        double m_periodStart = -1;
        int m_count;
        float m_averageFrequency;

        public FrequencyCounter(float period)
        {
            m_period = period;
        }

        public float AverageFrequency
        {
            get { return m_averageFrequency; }
        }

        public void Count()
        {
            Count(g_clock.Elapsed.TotalSeconds);
        }

        public void Count(double now)
        {
            if (m_periodStart < 0)
                m_periodStart = now;
            m_count++;
            if (now - m_periodStart >= m_period)
            {
                // For example, 30 counts over 0.5 s gives 60. The divisor is the actual elapsed
                // time, which can exceed m_period.
                m_averageFrequency = (float)(m_count / (now - m_periodStart));
                m_count = 0;
                m_periodStart = now;
            }
        }
    }
}
