/*
 * Builds a fixed set of four in-game hints in the constructor, each pairing a message with one
 * trigger and a list of further triggers, and routes gameplay events to them. FireTrigger passes
 * an event to every hint that reports itself active, and Update advances each hint and then the
 * bar. Both Draw and Update do nothing unless Global.devData.hints.active is set. Setup creates
 * the HintBar, so it must run before Draw or NewMessage, which use m_hintBar without checking for
 * null.
 */
using System.Collections.Generic;
using FenmeNia;
using FenmeNia.Graphics;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PlainSight
{
    class HintManager
    {
        /// <summary>
        /// Stays null until Setup is called.
        /// </summary>
        private HintBar m_hintBar;
        private List<HintObject> m_hintObjects;
        
        /*
            List of hints to setup in the constructor - messages, triggers, and minimum time between hints.
        */
        public HintManager()
        {
            m_hintObjects = new List<HintObject>();

            // The first hint lists two further triggers; the second and third list one each.
            List<HintTrigger> ht1 = new List<HintTrigger>();
            ht1.Add(HintTrigger.ClickSuccess);
            ht1.Add(HintTrigger.KillOpponent);
            m_hintObjects.Add(new HintObject("Try holding the charge button for longer, closer to an enemy", 
                HintTrigger.ClickFail, ht1, 2, 2));

            List<HintTrigger> ht2 = new List<HintTrigger>();
            ht2.Add(HintTrigger.BlockSuccess);
            m_hintObjects.Add(new HintObject("Try holding the right mouse button to block attacks", 
                HintTrigger.Die, ht2, 1, 2));

            List<HintTrigger> ht3 = new List<HintTrigger>();
            ht3.Add(HintTrigger.Detonate);
            m_hintObjects.Add(new HintObject("Press the E button to detonate and increase your score", 
                HintTrigger.KillOpponent, ht3, 4, 2));

            // This hint is built with an empty list of further triggers.
            List<HintTrigger> ht4 = new List<HintTrigger>();
            m_hintObjects.Add(new HintObject("Hold the right mouse button whilst letting go of the left, to safely release your charge",
                HintTrigger.LoseLock, ht4, 1, 2));
        }
        
        public void Setup(Vector2 bottomBar, int boxWidth, int noHints)
        {
            m_hintBar = new HintBar(bottomBar, boxWidth, noHints);
        }

        public void Draw()
        {
            if (Global.devData.hints.active)
                m_hintBar.Draw();
        }

        public void Update(float elapsed)
        {
            if (!Global.devData.hints.active)
                return;

            // Hint objects are updated even before Setup has created the bar.
            foreach (HintObject hint in m_hintObjects){
                hint.Update(elapsed);
            }

            // The null check lets Update run safely before Setup.
            if (m_hintBar != null)
                m_hintBar.Update(elapsed);

        }

        public void NewMessage(string message)
        {
            // Passes the text straight to the bar, bypassing the trigger system.
            m_hintBar.NewMessage(message);
        }

        public void FireTrigger(HintTrigger trigger)
        {
            foreach (HintObject h in m_hintObjects){
                // Hints that report themselves inactive never receive the event.
                if (h.Active)
                    h.AddHintTrigger(trigger);
            }
        }

    }

}
