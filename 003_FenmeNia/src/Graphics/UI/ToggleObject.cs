using System;
using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// A tick box with its option's name; a click (or select while highlighted) flips the option
    /// and fires triggerFired.
    /// </summary>
    public class ToggleObject : UIObject
    {
        ToggleOption m_toggle;

        /// <summary>
        /// The width holds the tick box plus the name. The height is the taller of the two so both
        /// fit, and Draw centres each vertically.
        /// </summary>
        public ToggleObject(ToggleOption toggle, Vector2 position)
            : base(new Rectangle((int)position.X, (int)position.Y,
                ScreenManager.TickBox[0].Width + (int)ScreenManager.TextFont.MeasureString(toggle.name).X,
                Math.Max(ScreenManager.TickBox[0].Height, ScreenManager.TextFont.LineSpacing)))
        {
            m_toggle = toggle;
        }

        public ToggleOption Toggle
        {
            get { return m_toggle; }
        }

        bool GrayedOut
        {
            // The toggle is inactive if either this object or its option is grayed out, or if the
            // option is disabled.
            get { return isGrayedOut || m_toggle.isGrayedOut || !m_toggle.enabled; }
        }

        public override void HandleInput()
        {
            if (GrayedOut)
                return;
            if (Input.MouseLeft.TestSingleRelease() ? IsMouseWithinRegion(region) : isHighlighted && FenmeNia.IO.InputState.MenuSelect(0))
            {
                // The option is flipped before firing, so handlers see the new value.
                m_toggle.active = !m_toggle.active;
                FireTrigger();
            }
        }

        public override void Draw()
        {
            bool hover = !GrayedOut && (isHighlighted || IsMouseWithinRegion(region));
            Color colour = GrayedOut ? Color.Gray : Color.White;
            // There are four tick textures: 0 unticked, 1 unticked hover, 2 ticked, 3 ticked
            // hover.
            ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[(m_toggle.active ? 2 : 0) + (hover ? 1 : 0)],
                new Vector2(region.X, region.Y + (region.Height - ScreenManager.TickBox[0].Height) / 2), colour);
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, m_toggle.name,
                new Vector2(region.X + ScreenManager.TickBox[0].Width, region.Y + (region.Height - ScreenManager.TextFont.LineSpacing) / 2),
                hover ? selectedColour : colour, Color.Black);
        }
    }
}
