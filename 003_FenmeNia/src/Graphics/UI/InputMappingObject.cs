using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// One row of the key mapping screen: the action and its key. Clicking it (or select) waits
    /// for the next key or mouse button, which is bound to the action (Escape cancels); an action
    /// among the first range ones that had that key takes over the old one.
    /// </summary>
    public class InputMappingObject : UIObject
    {
        int m_index;
        int m_range;
        bool m_waiting;

        public InputMappingObject(int index, int range, bool isGrayedOut, Vector2 position)
            : base(new Rectangle((int)position.X, (int)position.Y, ScreenManager.ScreenWidth / 3, ScreenManager.TextFont.LineSpacing))
        {
            m_index = index;
            m_range = range;
            this.isGrayedOut = isGrayedOut;
        }

        public override void HandleInput()
        {
            if (isGrayedOut)
                return;
            if (m_waiting)
            {
                Input pressed = Input.FindNewPress();
                if (pressed != null)
                {
                    if (pressed != Input.Escape)
                        Global.config.m_normalInputMap.Modify(m_index, pressed, m_range);
                    m_waiting = false;
                }
            }
            else if (Input.MouseLeft.TestSingleRelease() ? IsMouseWithinRegion(region) : isHighlighted && FenmeNia.IO.InputState.MenuSelect(0))
            {
                m_waiting = true;
            }
        }

        public override void Draw()
        {
            InputElement element = Global.config.m_normalInputMap[m_index];
            string name = Global.m_UIText[element.Name];
            Color colour = isGrayedOut ? Color.Gray : (isHighlighted || m_waiting || IsMouseWithinRegion(region) ? selectedColour : Color.White);
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, name.Length > 0 ? name : element.Name, new Vector2(region.X, region.Y), colour, Color.Black);
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, m_waiting ? "..." : element.KeyMouse.GetName(),
                new Vector2(region.X + region.Width / 2, region.Y), colour, Color.Black);
        }
    }
}
