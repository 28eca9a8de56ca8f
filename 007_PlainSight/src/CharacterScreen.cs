/*
 * Builds a menu screen for editing the local player's display name, hat and weapon, all stored in
 * Global.devData. LoadContent stacks a name entry, two index selectors and Cancel/OK buttons. The
 * name entry writes into devData as the user types, while hat and weapon choices stay in separate
 * CollectionIndex objects until Confirm copies them back. Both buttons end in BackScreen, which
 * puts the saved name back into devData and replaces this screen with a new MainMenuScreen.
 */
using System;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    public class CharacterScreen : BaseListMenuScreen
    {
        #region Fields

        private TextEntryObject displayName;
        private string originalName;

        private CollectionIndex hatIndex;
        private IndexSelectorObject hatSelector;

        private CollectionIndex weaponIndex;
        private IndexSelectorObject weaponSelector;

        #endregion

        #region Initialization

        public CharacterScreen()
            : base(true)
        {
        }

        #endregion

        #region Handle Input

        public override void LoadContent()
        {
            base.LoadContent();

            // Items start one title-font line below startPos, and each later row sits 1.5
            // text-font lines lower; a 20-pixel line spacing gives 30-pixel rows.
            Vector2 SelectorPos = new Vector2(startPos.X, startPos.Y + ScreenManager.TitleFont.LineSpacing);
            // The entry edits devData.displayName directly, so Cancel restores the original text.
            originalName = Global.devData.displayName.heldString;
            displayName = new TextEntryObject(Global.devData.displayName, SelectorPos, ScreenManager.ScreenWidth / 4, false, true, InputType.All, TextEntryObject.TitlePosition.Left);
            menuItems.Add(displayName);

            SelectorPos.Y += ScreenManager.TextFont.LineSpacing * 1.5f;
            // The selector starts at the stored hat and is capped at the last entry of
            // PSConstants.Hats, so 8 hats allow indices 0 to 7.
            hatIndex = new CollectionIndex(Global.devData.OwnerHat, PSConstants.Hats.Length - 1);
            hatSelector = new IndexSelectorObject(hatIndex, SelectorPos,false);
            menuItems.Add(hatSelector);

            SelectorPos.Y += ScreenManager.TextFont.LineSpacing * 1.5f;
            weaponIndex = new CollectionIndex(Global.devData.OwnerWeapon, PSConstants.Weapons.Length - 1);
            weaponSelector = new IndexSelectorObject(weaponIndex, SelectorPos,false);
            menuItems.Add(weaponSelector);

            SelectorPos.Y += ScreenManager.TextFont.LineSpacing * 1.5f;
            TriggerObject cancelObj = new TriggerObject(Global.m_UIText["Cancel"], SelectorPos, ButtonTypes.Normal);
            cancelObj.triggerFired += Back;
            // OK sits one text line-spacing to the right of Cancel's width, but it is added to
            // menuItems before Cancel.
            SelectorPos.X += cancelObj.Region.Width + ScreenManager.TextFont.LineSpacing;
            TriggerObject okObj = new TriggerObject(Global.m_UIText["OK"], SelectorPos, ButtonTypes.Normal);
            okObj.triggerFired += Confirm;
            menuItems.Add(okObj);
            menuItems.Add(cancelObj);
        }

        public override void BackScreen()
        {
            // Cancel and Escape restore the name; OK has already made the typed name the original.
            Global.devData.displayName.heldString = originalName;
            base.BackScreen();

            // Both Back and Confirm pass through here, so each ends on a newly created
            // MainMenuScreen.
            ParentScreenManager.AddScreen(new MainMenuScreen());
            ParentScreenManager.RemoveScreen(this, true);
        }

        private void Back(object sender, EventArgs e)
        {
            BackScreen();
        }

        private void Confirm(object sender, EventArgs e)
        {
            originalName = Global.devData.displayName.heldString;
            // The confirmed name also goes to NetManager's LocalPlayerName; the selector indices
            // are narrowed to byte, which fits while each list has at most 256 entries.
            NetManager.Instance.LocalPlayerName = Global.devData.displayName.heldString;
            Global.devData.OwnerHat = (byte)hatIndex.index;
            Global.devData.OwnerWeapon = (byte)weaponIndex.index;

            BackScreen();
        }

        public override void Draw3D()
        {
            base.Draw3D();
        }

        #endregion
    }
}
