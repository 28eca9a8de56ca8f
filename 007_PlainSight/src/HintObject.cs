/*
 * Decides when one gameplay hint is due. Each firing of the hint's own trigger adds to a running
 * count. Reaching the required count counts as one showing. Any of the hint's success triggers
 * resets the count to zero. The hint turns itself inactive once it would be shown more times than
 * allowed. A hint allowed only once also turns inactive on its first counted success trigger.
 */
using System.Collections.Generic;

namespace PlainSight
{
    class HintObject
    {
        public bool Active { get; set; }
        
        HintTrigger m_trigger;
        List<HintTrigger> m_successTriggers;
        string m_text;

        int m_noTimesShow;
        int m_noTimesShowCnt;
        /// <summary>
        /// m_noTriggersFired holds the required count, and m_cntTriggersFired holds the running
        /// count.
        /// </summary>
        int m_noTriggersFired;
        int m_cntTriggersFired;

        bool m_firstDetonation;

        
        public HintTrigger TriggerType
        {
            get { return m_trigger; }
        }

        public HintObject(string text, HintTrigger trigger, List<HintTrigger> successTrigger, int requiredNoTriggersFired,
            int noTimesShow)
        {
            m_noTriggersFired = requiredNoTriggersFired;
            m_noTimesShow = noTimesShow;
            m_text = text;
            m_trigger = trigger;
            Active = true;
            m_successTriggers = successTrigger;
            m_noTimesShowCnt = 0;     
        }

        public void AddHintTrigger(HintTrigger trigger)
        {
            if( trigger == m_trigger)
            {
                m_cntTriggersFired++;
                if(m_cntTriggersFired == m_noTriggersFired)
                {
                    m_noTimesShowCnt++;
                    // With noTimesShow 2, the first two thresholds reached count as showings, and
                    // the third turns the hint off.
                    if (m_noTimesShowCnt > m_noTimesShow)
                    {
                        Active = false;
                        return;
                    }
                    else
                    {
                        // Pushes the count past the threshold, so later firings never equal it
                        // again until a success trigger resets it. For example, with 3 required,
                        // the third firing records a showing and leaves the count at 4.
                        m_cntTriggersFired++;
                    }
                }

            }
            else
            {
                foreach (HintTrigger succTrigger in m_successTriggers)
                {
                    if (trigger == succTrigger)
                    {
                        // The first Detonate success trigger is swallowed: it neither resets the
                        // count nor deactivates the hint.
                        if (succTrigger == HintTrigger.Detonate && !m_firstDetonation)
                        {
                            // ignore the first detonation
                            m_firstDetonation = true;
                        }
                        else
                        {
                            m_cntTriggersFired = 0;
                            // A hint allowed only once is retired as soon as a counted success
                            // trigger arrives.
                            if (m_noTimesShow == 1)
                            {
                                Active = false;
                            }
                        }
                    }
                }
            }
        }

        public void Update(float elapsed)
        {
        }

    }
}
