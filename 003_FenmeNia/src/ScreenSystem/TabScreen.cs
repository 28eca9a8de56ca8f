/*
 * Abstract base for tab pages of a list menu; subclasses load their content into a given region
 * and commit edits through SaveChanges.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.ScreenSystem
{
    public abstract class TabScreen : ListMenuScreen
    {
        public abstract void LoadContentToConstraints(Rectangle region);
        public abstract void SaveChanges();

        public TabScreen(ContentManager content) : base(true)
        {
            this.ContentManager = content;
        }

        /// <summary>
        /// Draws a rectangle one pixel larger than the region on every side, in dark grey at alpha
        /// 200.
        /// </summary>
        public virtual void DrawRectangles(Rectangle screenRegion)
        {
            
            ScreenManager.DrawRectangle(new Rectangle(screenRegion.Left - 1, screenRegion.Top - 1,
                screenRegion.Width + 2, screenRegion.Height + 2), new Color(30, 30, 30, 200));
        }
    }
}
