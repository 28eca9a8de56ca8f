/*
 * An options tab with two toggles, sound effects and music, backed by ToggleOption objects built
 * from Global.devData. LoadContentToConstraints lays the toggles out inside the given region.
 * SaveChanges writes their active flags back to Global.devData and, when the tab was opened in
 * game, calls GameplayScreen.Instance.ToggleSound.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;
using FenmeNia;

namespace PlainSight
{
    public class SoundOptionsTab : TabScreen
    {
        private ToggleOption m_soundEffects;
        private ToggleOption m_music;

        private bool m_isInGame;

        public SoundOptionsTab(ContentManager content, bool isInGame)
            : base(content)
        {
            m_isInGame = isInGame;

            // BlockUpdate is false so screens beneath this tab keep updating.
            BlockUpdate = false;

            m_soundEffects = new ToggleOption(Global.devData.soundEffects);
            m_music = new ToggleOption(Global.devData.music);
        }

        public override void LoadContentToConstraints(Microsoft.Xna.Framework.Rectangle region)
        {
            base.LoadContent();

            // The first toggle sits 10 pixels in from the left and 40 pixels down from the top of
            // the region; the second is one text line plus 10 pixels lower.
            Vector2 position = new Vector2(region.Left + 10, region.Top + 40);

            ToggleObject
                soundEffects = new ToggleObject(m_soundEffects, position);
            menuItems.Add(soundEffects);

            position.Y += ScreenManager.TextFont.LineSpacing + 10;

            ToggleObject
                music = new ToggleObject(m_music, position);
            menuItems.Add(music);

        }

        public override void SaveChanges()
        {
            
            Global.devData.soundEffects.active = m_soundEffects.active;
            Global.devData.music.active = m_music.active;

            // The gameplay screen is asked to apply the change only when the tab was opened in
            // game.
            if (m_isInGame)
            {
                GameplayScreen.Instance.ToggleSound();
            }
        }
    }
}
