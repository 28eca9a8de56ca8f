using Microsoft.Xna.Framework;

namespace FenmeNia
{
    /// <summary>
    /// Characters typed into the game window. Tab reports (once) that a tab was typed.
    /// </summary>
    public class TextInput
    {
        bool m_tab;

        public bool Tab
        {
            get
            {
                bool tab = m_tab;
                m_tab = false;
                return tab;
            }
        }

        public TextInput(GameWindow window)
        {
            window.TextInput += (sender, e) => m_tab |= e.Character == '\t';
        }
    }
}
