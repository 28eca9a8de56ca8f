/*
 * Shows a title, an offer text when reached while joining, and two buttons: play the tutorial, and
 * either skip or back. Play hosts a local tutorial match through NetManager and then enters it.
 * Skip goes straight to the gameplay screen. Back returns to the join screen or the main menu,
 * depending on how the screen was reached.
 */
using System;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;
using MasterServerCommon;

namespace PlainSight
{
    /// <summary>
    /// Offers the tutorial. Joining a first game (joinAfter) the player may instead go on to the
    /// chosen game; from the main menu the alternative is back.
    /// </summary>
    public class TutorialScreen : BaseListMenuScreen
    {
        // Any built level carries the tutorial's trigger points.
        const string g_tutorialLevel = "Arena";
        /// <summary>
        /// Set at construction; it decides the offer text, the second button and where Back leads.
        /// </summary>
        bool m_joinAfter;

        public TutorialScreen(bool joinAfter)
            : base(true)
        {
            m_joinAfter = joinAfter;
            logo = false;
            fadeCentre = false;
            fadeLeft = true;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            Vector2 position = startPos;
            menuTitles.Add(new TextObject(Global.m_UIText["Tutorial"], position, ScreenManager.TitleFont));
            position.Y += ScreenManager.TitleFont.LineSpacing + ScreenManager.ButtonFont.LineSpacing / 2;
            if (m_joinAfter)
            {
                // The offer wraps within half the screen width, and the buttons go half a line
                // below its bottom.
                TextObject offer = new TextObject(Global.m_UIText["TutorialOffer"], new Rectangle((int)position.X, (int)position.Y, ScreenManager.ScreenWidth / 2, 0), true);
                menuTitles.Add(offer);
                position.Y = offer.Region.Bottom + ScreenManager.ButtonFont.LineSpacing / 2;
            }
            TriggerObject play = new TriggerObject(Global.m_UIText["PlayTutorial"], position, ButtonTypes.Normal);
            play.triggerFired += Play;
            menuItems.Add(play);
            position.X = play.Region.Right + 10;
            TriggerObject other = new TriggerObject(m_joinAfter ? Global.m_UIText["Skip"] : Global.m_UIText["Back"], position, ButtonTypes.Normal);
            if (m_joinAfter)
                other.triggerFired += Join;
            else
                other.triggerFired += delegate { BackScreen(); };
            menuItems.Add(other);
        }

        /// <summary>
        /// The tutorial is a local match hosted for the player and the two bots it spawns; it is not
        /// offered to other players.
        /// </summary>
        void Play(object sender, EventArgs e)
        {
            NetManager net = NetManager.Instance;
            PSNetGameInfo info = new PSNetGameInfo();
            info.ServerName = net.LocalPlayerName;
            info.RuleSetType = (byte)RuleSetTypes.Tutorial;
            info.MaxPlayers = 3;
            // The score limit, power-up count and one-hit-kill setting are read from the developer
            // settings at the moment Play is pressed.
            info.MaxScore = Global.devData.maxUnbankedScore.value;
            info.MaxPowerups = Global.devData.maxPowerups.value;
            info.OneHitKills = Global.devData.oneHitKills.active;
            // The match's current map and its only map-list entry are the same level.
            info.CurrentMapName = g_tutorialLevel;
            info.MapList.Add(g_tutorialLevel);
            net.GameInfo = info;
            net.MaxBots = 0;
            net.IsOnePlayerGame = false;
            net.SetupHosting();
            // Set after SetupHosting, on net.Peer, so that the match answers no discovery
            // requests.
            net.Peer.Configuration.AnswerDiscoveryRequests = false;
            // Play ends by entering the match the same way Skip does.
            Join(sender, e);
        }

        void Join(object sender, EventArgs e)
        {
            ScreenManager manager = ParentScreenManager;
            // Every screen is removed first, so the gameplay screen stands alone.
            manager.RemoveAllScreens(true);
            manager.AddScreen(GameplayScreen.Instance);
        }

        public override void BackScreen()
        {
            ParentScreenManager.RemoveScreensToCount(1, true);
            // The cast gives both branches of the conditional one type.
            ParentScreenManager.AddScreen(m_joinAfter ? (GameScreen)new JoinGameScreen() : new MainMenuScreen());
        }
    }
}
