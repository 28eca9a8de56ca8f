using System;
using Microsoft.Xna.Framework;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// A menu element occupying region. ListMenuScreen draws and updates the enabled ones and
    /// highlights the selected one; triggerFired is raised when the element is activated.
    /// </summary>
    public abstract class UIObject
    {
        public static Color selectedColour = Color.Orange;

        protected Rectangle region;
        protected bool isHighlighted;
        protected bool isGrayedOut;
        bool m_isEnabled = true;
        /// <summary>
        /// Starting at float.MinValue makes the first CheckRepeatAction always pass.
        /// </summary>
        float m_lastActionTime = float.MinValue;

        public event EventHandler triggerFired;

        public UIObject(Rectangle region)
        {
            this.region = region;
        }

        public Rectangle Region
        {
            get { return region; }
        }

        public Vector2 Position
        {
            get { return new Vector2(region.X, region.Y); }
        }

        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set { m_isEnabled = value; }
        }

        public bool IsGrayedOut
        {
            get { return isGrayedOut; }
            set { isGrayedOut = value; }
        }

        public bool IsHighlighted
        {
            get { return isHighlighted; }
            set { isHighlighted = value; }
        }

        protected void FireTrigger()
        {
            // No handler may be attached, so the event is checked for null first.
            if (triggerFired != null)
                triggerFired(this, EventArgs.Empty);
        }

        /// <summary>
        /// This tests any rectangle given, such as one arrow's area, not only this object's region.
        /// The mouse position is truncated to whole pixels.
        /// </summary>
        public bool IsMouseWithinRegion(Rectangle region)
        {
            return region.Contains((int)InputState.MousePosition.X, (int)InputState.MousePosition.Y);
        }

        /// <summary>
        /// False while a repeated menu action on this element comes sooner than the menu scroll
        /// delay after the last one.
        /// </summary>
        protected bool CheckRepeatAction()
        {
            // The time is only recorded on success, so a rejected repeat does not push back the
            // next allowed action.
            if (ScreenManager.TotalTime - m_lastActionTime < ListMenuScreen.menuScrollDelay)
                return false;
            m_lastActionTime = ScreenManager.TotalTime;
            return true;
        }

        // Left and right arrow click areas of a selector drawn across (or, vertical, down) r.
        protected static Rectangle[] ArrowRegions(Rectangle r, bool vertical)
        {
            // Each arrow area is a square at one end. Horizontal 100x20 gives 20x20 squares at the
            // left and right; vertical 20x60 gives 20x20 squares at the top and bottom.
            int size = vertical ? Math.Min(r.Width, r.Height / 2) : Math.Min(r.Height, r.Width / 2);
            return vertical
                ? new Rectangle[] { new Rectangle(r.X, r.Y, r.Width, size), new Rectangle(r.X, r.Bottom - size, r.Width, size) }
                : new Rectangle[] { new Rectangle(r.X, r.Y, size, r.Height), new Rectangle(r.Right - size, r.Y, size, r.Height) };
        }

        // Returns -1 or +1 when an arrow is clicked (or left/right is pressed while highlighted).
        protected int ArrowInput(Rectangle[] arrows)
        {
            if (isGrayedOut)
                return 0;
            // A release frame never reads the keys. A release outside both arrows returns 0.
            if (Input.MouseLeft.TestSingleRelease())
            {
                if (IsMouseWithinRegion(arrows[0]))
                    return -1;
                if (IsMouseWithinRegion(arrows[1]))
                    return 1;
            }
            else if (isHighlighted)
            {
                if (InputState.TestActionSinglePress("MenuLeft"))
                    return -1;
                if (InputState.TestActionSinglePress("MenuRight"))
                    return 1;
            }
            return 0;
        }

        protected void DrawArrows(Rectangle[] arrows, bool vertical)
        {
            Color colour = isGrayedOut ? Color.Gray : Color.White;
            for (int i = 0; i < 2; i++)
            {
                // Arrow states are 0 normal, 1 hover and 2 held, so SelectorArrow needs three
                // textures.
                int state = !isGrayedOut && IsMouseWithinRegion(arrows[i]) ? (Input.MouseLeft.TestDown() ? 2 : 1) : 0;
                // One arrow texture is rotated about its centre. Horizontal turns the first arrow
                // by pi to face the other way; vertical turns them by minus and plus a quarter
                // turn.
                float rotation = vertical ? MathHelper.PiOver2 * (i == 0 ? -1 : 1) : (i == 0 ? MathHelper.Pi : 0f);
                Microsoft.Xna.Framework.Graphics.Texture2D arrow = ScreenManager.SelectorArrow[state];
                ScreenManager.SpriteBatch.Draw(arrow, arrows[i].Center.ToVector2(), null, colour, rotation,
                    new Vector2(arrow.Width / 2f, arrow.Height / 2f), 1f, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0f);
            }
        }

        public abstract void Draw();

        public virtual void OnLeftPressed()
        {
        }

        public virtual void OnRightPressed()
        {
        }

        public abstract void HandleInput();
    }
}
