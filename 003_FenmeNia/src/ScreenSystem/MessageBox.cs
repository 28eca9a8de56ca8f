/*
 * Shows a modal message box. LoadContent sizes the box from the wrapped text, centres it and adds
 * an OK trigger when asked. The screens below are not updated while it is shown, and the box
 * removes itself from its ParentScreenManager when the trigger fires or back is pressed.
 */
using Microsoft.Xna.Framework;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;

namespace FenmeNia.ScreenSystem
{
    /// <summary>
    /// A message over the screens below, which get no input while it is shown. With a button
    /// (the default) OK, select or back closes it; without, its owner removes it.
    /// </summary>
    public class MessageBox : GameScreen
    {
        string m_text;
        bool m_hasButton;
        Rectangle m_box;
        TextObject m_message;
        TriggerObject m_ok;

        public MessageBox(string text)
            : this(text, true)
        {
        }

        public MessageBox(string text, bool hasButton)
            : base(true)
        {
            m_text = text;
            m_hasButton = hasButton;
            BlockUpdate = true;
            m_visibleMouse = true;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            int width = ScreenManager.ScreenWidth / 2;
            // A throwaway TextObject wrapped to the inner width gives the text height; the 20 adds
            // a 10-pixel margin above and below.
            int height = new TextObject(m_text, new Rectangle(0, 0, width - 20, 0), true).Region.Height + 20;
            if (m_hasButton)
                height += ScreenManager.ButtonDefault[1].Height + 10;
            // Placing X at a quarter of the screen with half its width centres the box, so a
            // 1280-wide screen gives X 320 and width 640.
            m_box = new Rectangle(ScreenManager.ScreenWidth / 4, (ScreenManager.ScreenHeight - height) / 2, width, height);
            m_message = new TextObject(m_text, new Rectangle(m_box.X + 10, m_box.Y + 10, width - 20, 0), true);
            if (m_hasButton)
            {
                string ok = Global.m_UIText["OK"];
                // Twice ButtonDefault[0]'s width plus the label width, which is used to centre the
                // button under the message.
                int buttonWidth = ScreenManager.ButtonDefault[0].Width * 2 + (int)ScreenManager.ButtonFont.MeasureString(ok).X;
                m_ok = new TriggerObject(ok, new Vector2(m_box.Center.X - buttonWidth / 2, m_message.Region.Bottom + 10), ButtonTypes.Normal);
                m_ok.IsHighlighted = true;
                m_ok.triggerFired += delegate { Close(); };
            }
        }

        void Close()
        {
            ParentScreenManager.RemoveScreen(this, true);
        }

        public override void HandleInput()
        {
            if (!m_hasButton)
                return;
            if (InputState.MenuBack(0))
                Close();
            else
                m_ok.HandleInput();
        }

        public override void Draw2D()
        {
            ScreenManager.DrawMessageBox(m_box, 1f);
            m_message.Draw();
            // m_ok is null when there is no button.
            if (m_ok != null)
                m_ok.Draw();
        }
    }
}
