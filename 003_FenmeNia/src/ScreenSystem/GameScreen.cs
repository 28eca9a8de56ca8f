/*
 * Base for every screen the ScreenManager stack holds: public flags for focus, blocking, staying
 * on top and loaded content, a mouse-visibility flag that subclasses set, and virtual hooks for
 * loading, unloading, update, input, 2D and 3D drawing and display changes, all of them empty here
 * except the loaded-content bookkeeping.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.ScreenSystem
{
    /// <summary>
    /// One screen of the ScreenManager stack. Only the highest screen with HasFocus gets
    /// HandleInput; BlockUpdate and BlockDraw hide the screens below from Update and Draw.
    /// </summary>
    public abstract class GameScreen
    {
        public bool ContentLoaded;
        public bool BlockUpdate;
        public bool BlockDraw;
        public bool KeepOnTop;
        public bool isActive;
        public bool HasFocus;
        protected bool m_visibleMouse;

        public ScreenManager ParentScreenManager { get; set; }
        public ContentManager ContentManager { get; set; }

        /// <summary>
        /// Static, so every screen reads the one device that ScreenManager exposes.
        /// </summary>
        public static GraphicsDevice GraphicsDevice
        {
            get { return ScreenManager.GraphicsDevice; }
        }

        public bool VisibleMouse
        {
            get { return m_visibleMouse; }
        }

        public GameScreen(bool hasFocus)
        {
            HasFocus = hasFocus;
        }

        public virtual void LoadContent()
        {
            ContentLoaded = true;
        }

        /// <summary>
        /// hardExit is not read here; overrides get it. Unload releases whatever the screen's own
        /// ContentManager loaded.
        /// </summary>
        public virtual void UnloadContent(bool hardExit)
        {
            ContentLoaded = false;
            if (ContentManager != null)
                ContentManager.Unload();
        }

        public virtual void Update()
        {
        }

        public virtual void HandleInput()
        {
        }

        public virtual void Draw2D()
        {
        }

        public virtual void Draw3D()
        {
        }

        public virtual void DisplayChanged()
        {
        }
    }
}
