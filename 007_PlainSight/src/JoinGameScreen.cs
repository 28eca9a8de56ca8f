using Microsoft.Xna.Framework;
using FenmeNia;

namespace PlainSight
{
    /// <summary>
    /// The server browser over the filters and, once a game is selected, its details.
    /// </summary>
    public class JoinGameScreen : MultiPlayerScreen
    {
        public override void LoadContent()
        {
            base.LoadContent();
            LayOut(Global.m_UIText["JoinGame"]);
            Rectangle r = m_region;
            int split = r.Y + r.Height * 11 / 20;
            // The filter tab goes first: it turns the LAN switch on for a LAN player before the browser searches.
            AddTab(new ServerFilterTab(ContentManager, ParentScreenManager), new Rectangle(r.X, split, r.Width * 2 / 3 - 10, r.Bottom - split), -1);
            AddTab(new ServerBrowserTab(ParentScreenManager, ContentManager), new Rectangle(r.X, r.Y, r.Width, split - r.Y - 10), -1);
            AddTab(new ServerInfoTab(ContentManager), new Rectangle(r.X + r.Width * 2 / 3, split, r.Width / 3, r.Bottom - split), 1);
            Vector2 position = m_bottomButtons;
            AddButton(Global.m_UIText["Back"], ref position, Back);
            ShowPage(-1);
        }

        public override void Update()
        {
            // The browser's selection is GameInfo; the info tab has nothing to show before one.
            if (m_page != 1 && NetManager.Instance.GameInfo != null && NetManager.Instance.GameInfo.ServerName != null)
                ShowPage(1);
            base.Update();
        }
    }
}
