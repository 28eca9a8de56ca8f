/*
 * Shows short messages in a fixed pool of hint boxes created up front. The queue holds the boxes
 * in use, oldest first. NewMessage starts the first pool box that is not queued; when all are
 * busy, it restarts the oldest one. Update advances the queued boxes and drops finished entries
 * from the front. Draw draws only the queued boxes.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FenmeNia.Graphics.UI
{
    public class HintBar
    {
        public HintBar(Vector2 bottomBar, int boxWidth, int noHints)
        {
            m_bottomBar = bottomBar;

            m_hintBoxes = new List<HintBox>();

            for (int i = 0; i < noHints; i++)
            {
                m_hintBoxes.Add(new HintBox(m_bottomBar, boxWidth));
            }
            m_queue = new Queue<HintBox>();
        }
        public void NewMessage(string message)
        {
            foreach (HintBox hb in m_hintBoxes)
            {
                // Contains scans the whole queue, which is fine for a small pool.
                if (!m_queue.Contains(hb))
                {
                    AddMessage(hb, message);
                    return;
                }
            }
            // Every box is busy, so the oldest one is taken off the front, restarted and queued
            // again at the back.
            AddMessage(m_queue.Dequeue(), message);
        }
        private void AddMessage(HintBox hb, string message)
        {
            hb.BeginPopUp(message);
            m_queue.Enqueue(hb);
        }
        public void Update(float elapsedTime)
        {
            // The count is taken first and the removals done after, because a Queue cannot be
            // changed while it is being enumerated.
            int toRemove = 0;
            foreach (HintBox hb in m_queue)
            {
                if(hb.GetAnimState != HintBox.AnimState.Unactive)
                {
                    hb.Update(elapsedTime);
                }
                else
                {
                    toRemove++;
                }
            }
            // Removes as many boxes as were found Unactive, always from the front of the queue,
            // which holds the oldest boxes.
            for(int i = 0; i < toRemove; i++)
            {
                m_queue.Dequeue();
            }
        }
        public void Draw()
        {
            foreach (HintBox hb in m_queue)
            {
                hb.Draw();
            }
        }

        float m_moveAcrossTime;
        float m_moveAcrossSpeed;
        int m_barWidth;

        List<HintBox> m_hintBoxes;
        int m_noBoxes;
        Queue<HintBox> m_queue;
        

        Vector2 m_bottomBar;
    }

}
