using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Base of the menu screens drawn over BackgroundScreen. The static flags tell the background
    /// which of its parts to fade in; mainMenuOffset places the main menu under the beams.
    /// </summary>
    public class BaseListMenuScreen : ListMenuScreen
    {
        public static bool fadeLeft, fadeRight, fadeCentre, logo, beams;
        public static Point mainMenuOffset;

        public BaseListMenuScreen(bool visibleMouse)
            : base(visibleMouse)
        {
        }
    }
}
