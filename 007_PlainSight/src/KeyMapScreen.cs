/*
 * Builds a key-mapping menu: a title, then one mapping row for each of the 13 inputs stacked
 * downward, then Cancel and Save buttons side by side. Save stores the current mappings, and
 * Cancel reloads the stored ones. Either way the screen closes and opens a new options screen,
 * passing on whether it was opened in game.
 */
using System;

using Microsoft.Xna.Framework;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using FenmeNia;

namespace PlainSight
{
    public class KeyMapScreen : BaseListMenuScreen
    {
        /// <summary>
        /// This is the number of mapping rows; it is passed to each InputMappingObject along with
        /// that row's index.
        /// </summary>
        private const int g_mayKeys = 13;
        private bool isInGame;

        public KeyMapScreen( bool inGame )
            : base( true )
		{
            isInGame = inGame;
		}

		public override void LoadContent()
		{
			base.LoadContent();
			Vector2 currentPos = startPos;

            menuTitles.Add(new TextObject(Global.m_UIText["KeyMapping"],currentPos, ScreenManager.TitleFont, false));
            currentPos.Y = currentPos.Y + ScreenManager.TitleFont.LineSpacing;

			for( int i = 0; i < g_mayKeys; ++i )
			{
				menuItems.Add( new InputMappingObject( i, g_mayKeys, false, currentPos ) );
				// Rows are spaced 1.2 line heights apart, and a further full line separates the
				// last row from the buttons.
				currentPos.Y = currentPos.Y + ScreenManager.TextFont.LineSpacing * 1.2f;
			}

			currentPos.Y = currentPos.Y + ScreenManager.TextFont.LineSpacing;
            TriggerObject cancelButton = new TriggerObject(Global.m_UIText["Cancel"], currentPos, ButtonTypes.Normal);
			cancelButton.triggerFired += Cancel;
			menuItems.Add( cancelButton );

			// Save sits on the same row, 10 units to the right of Cancel's region.
			currentPos.X = cancelButton.Region.Right + 10;
            TriggerObject okButton = new TriggerObject(Global.m_UIText["Save"], currentPos, ButtonTypes.Normal);
			okButton.triggerFired += Confirm;
			menuItems.Add( okButton );
		}
		private void Confirm( object sender, EventArgs e )
		{
            if (Global.devData.soundEffects.active)
            {
                ScreenManager.soundBank.PlayCue("fe_select");
            }
			InputState.SaveMappings();
			BackScreen();
		}

		private void Cancel( object sender, EventArgs e )
		{
			InputState.LoadMappings();
			BackScreen();
		}

        /// <summary>
        /// Every exit goes through here, so both Cancel and Save end on a fresh OptionsScreen that
        /// carries isInGame back.
        /// </summary>
        public override void BackScreen()
        {
            base.BackScreen();
            ParentScreenManager.RemoveScreen(this, true);
            ParentScreenManager.AddScreen(new OptionsScreen(isInGame));
        }
	}
}
