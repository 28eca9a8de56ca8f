/*
 * Draws the in-game scoreboard: a framed box headed by server, map and rule-set names, then one
 * line per player, grouped under team scores in team play or listed by overall rank otherwise.
 * LoadContent must run first, since it loads the crown texture and computes column X positions and
 * the starting Y from the viewport. The name, score and status positions are mutable fields shared
 * across calls. The team and free-for-all methods reset them, and each DrawPlayer call draws one
 * line and moves the name Y down. CTFScoreBoard replaces the crown with flag icons, and
 * RedvsBluesScoreBoard lists players by overall rank in team play.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.Entities.GameEntities;

namespace PlainSight
{
    public class ScoreBoard
    {

        /// <summary>
        /// Outline colour for the current line; DrawPlayer sets it to dark gray for the local
        /// player and black for others.
        /// </summary>
        protected Color m_backColour;
        /// <summary>
        /// Text colour for the current line, replaced before each team score or player is drawn.
        /// </summary>
        protected Color m_colour;
        protected Vector2 m_namePosition;
        protected Vector2 m_scorePosition;
        protected Vector2 m_statusPosition;
        /// <summary>
        /// Text of the last score drawn, rounded to two decimals.
        /// </summary>
        protected string m_score;
        protected float m_scoreTableHeight;
        /// <summary>
        /// Fixed layout values from LoadContent; the draw methods copy them back into the position
        /// fields at the start of each pass.
        /// </summary>
        protected float m_startingY, m_centreX, m_nameX, m_scoreX, m_statusX;

        protected Texture2D m_crownTexture;

        private ContentManager contentManager;

        /// <summary>
        /// Forwards to the screen manager's shared device, whose viewport LoadContent uses for
        /// layout.
        /// </summary>
        public GraphicsDevice GraphicsDevice { get { return FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice; } }

        public ScoreBoard()
        {
        }

        public virtual void LoadContent(ContentManager cm)
        {
            this.contentManager = cm;
            m_crownTexture = this.contentManager.Load<Texture2D>("Content/Textures/crown");

            // For a 1280x720 viewport the table height is 576, the start Y is 72 and the centre X
            // is 640. Because the columns sit a third of the table height either side of centre,
            // the name column is at 448 and the score column at 832.
            m_scoreTableHeight = GraphicsDevice.Viewport.Height * 0.8f;
            m_startingY = (GraphicsDevice.Viewport.Height - m_scoreTableHeight) / 2;
            m_centreX = GraphicsDevice.Viewport.Width / 2f;
            m_nameX = m_centreX - (m_scoreTableHeight / 3);
            m_scoreX = m_centreX + (m_scoreTableHeight / 3);
            m_statusX = m_centreX;

            // Moves the first row down two title lines, leaving room for the header text that
            // DrawScoreBox places above m_startingY.
            m_startingY += FenmeNia.ScreenSystem.ScreenManager.TitleFont.LineSpacing * 2;

            m_namePosition = new Vector2(m_nameX, m_startingY);
            m_scorePosition = new Vector2(m_scoreX, m_startingY);
            m_statusPosition = new Vector2(m_statusX, m_startingY);
        }

        public void Draw()
        {
            // The box and header are drawn first so the player lines appear on top.
            DrawScoreBox();

            if (NetManager.Instance.GameInfo.TeamPlay == true)
            {
                DrawTeams();
            }
            else
            {
                DrawFreeForAll();
            }
        }

        protected void DrawFreeForAll()
        {
            // Resets all three positions so this pass starts at the top, wherever a previous pass
            // left them.
            m_namePosition.X = m_nameX;
            m_namePosition.Y = m_startingY;
            m_scorePosition.X = m_scoreX;
            m_scorePosition.Y = m_startingY;
            m_statusPosition.X = m_statusX;
            m_statusPosition.Y = m_startingY;

            // Skips listing players while no character array exists.
            if (GameplayScreen.Instance.Characters != null)
            {
                // Each RankedPlayers entry is used as an index into Characters, so the lines
                // follow RankedPlayers' order.
                for (byte i = 0; i < GameplayScreen.Instance.Ranking.RankedPlayers.Count; ++i)
                {
                    DrawPlayer(GameplayScreen.Instance.Characters[GameplayScreen.Instance.Ranking.RankedPlayers[i]], false);
                }
            }
        }

        protected void DrawScoreBox()
        {
            // The box covers the middle 60% of the screen width and 85% of its height, starting
            // 10% down.
            FenmeNia.ScreenSystem.ScreenManager.DrawFlourishBox(new Rectangle((int)(FenmeNia.ScreenSystem.ScreenManager.ScreenWidth * 0.2f), (int)(FenmeNia.ScreenSystem.ScreenManager.ScreenHeight * 0.1f), (int)(FenmeNia.ScreenSystem.ScreenManager.ScreenWidth * 0.6f), (int)(FenmeNia.ScreenSystem.ScreenManager.ScreenHeight * 0.85f)), 210, true);
            // The server name is centred two text lines above the first row.
            FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.DrawString(FenmeNia.ScreenSystem.ScreenManager.TextFont, NetManager.Instance.GameInfo.ServerName, new Vector2((FenmeNia.ScreenSystem.ScreenManager.ScreenWidth - FenmeNia.ScreenSystem.ScreenManager.TextFont.MeasureString(NetManager.Instance.GameInfo.ServerName).X) / 2f, m_startingY - (2 * FenmeNia.ScreenSystem.ScreenManager.TextFont.LineSpacing)), Color.White);
            // The rule-set name begins one space right of centre, and the map name on the same
            // line ends one space left of it, so the two read side by side around the centre.
            FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.DrawString(FenmeNia.ScreenSystem.ScreenManager.TextFont, PSConstants.g_ruleSets[(int)NetManager.Instance.GameInfo.RuleSetType], new Vector2((FenmeNia.ScreenSystem.ScreenManager.ScreenWidth / 2) + (FenmeNia.ScreenSystem.ScreenManager.TextFont.MeasureString(" ").X), m_startingY - (1 * FenmeNia.ScreenSystem.ScreenManager.TextFont.LineSpacing)), Color.White);
            FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.DrawString(FenmeNia.ScreenSystem.ScreenManager.TextFont, NetManager.Instance.GameInfo.CurrentMapName, new Vector2((FenmeNia.ScreenSystem.ScreenManager.ScreenWidth / 2) - (FenmeNia.ScreenSystem.ScreenManager.TextFont.MeasureString(NetManager.Instance.GameInfo.CurrentMapName + " ").X), m_startingY - (1 * FenmeNia.ScreenSystem.ScreenManager.TextFont.LineSpacing)), Color.White);
        }

        protected virtual void DrawTeams()
        {
            // Only the name and score positions are reset; DrawPlayer sets the status Y from the
            // name Y on each line.
            m_namePosition = new Vector2(m_nameX, m_startingY);
            m_scorePosition = new Vector2(m_scoreX, m_startingY);

            for (byte i = 0; i < GameplayScreen.Instance.Ranking.RankedTeams.Count; ++i)
            {
                // Teams are taken in RankedTeams order; each team's colour is used for its score
                // line, and its players are drawn below it.
                m_colour = new Color(GameplayScreen.Instance.RuleSet.Teams[GameplayScreen.Instance.Ranking.RankedTeams[i]].TeamColour);
                m_backColour = Color.Black;

                // Team scoores.
                m_namePosition.Y = m_scorePosition.Y = m_namePosition.Y + (FenmeNia.ScreenSystem.ScreenManager.TitleFont.LineSpacing * 0.5f);
                m_scorePosition.X = m_scoreX;
                // The team's banked score is rounded to two decimal places, e.g. 3.14159 becomes
                // 3.14.
                m_score = Math.Round(GameplayScreen.Instance.RuleSet.Teams[GameplayScreen.Instance.Ranking.RankedTeams[i]].BankedScore, 2).ToString();
                // The final X is the score column plus the width of one "0", replacing the value
                // set two lines above.
                m_scorePosition.X = m_scoreX + FenmeNia.ScreenSystem.ScreenManager.TitleFont.MeasureString("0").X;
                FenmeNia.ScreenSystem.ScreenManager.DrawOutlinedString(FenmeNia.ScreenSystem.ScreenManager.TitleFont, m_score, m_scorePosition, m_colour, m_backColour);

                for (byte j = 0; j < GameplayScreen.Instance.Ranking.RankedTeamPlayers[GameplayScreen.Instance.Ranking.RankedTeams[i]].Count; ++j)
                {
                    DrawPlayer(GameplayScreen.Instance.Characters[GameplayScreen.Instance.Ranking.RankedTeamPlayers[GameplayScreen.Instance.Ranking.RankedTeams[i]][j]], true);
                }

                // A one-player team gets an extra half title line of space below it, and the score
                // Y is kept level with the name Y.
                if (GameplayScreen.Instance.Ranking.RankedTeamPlayers[GameplayScreen.Instance.Ranking.RankedTeams[i]].Count == 1)
                {
                    m_namePosition.Y += (FenmeNia.ScreenSystem.ScreenManager.TitleFont.LineSpacing * 0.5f);
                    m_scorePosition.Y = m_namePosition.Y;
                }
            }
        }

        /// <summary>
        /// Draws all of the individual members of the scoreboard, not including fitting out the Box, the Team Scores and Team Member numbers.
        /// </summary>
        /// <param name="player">The player who's stats are being shown.</param>
        /// <param name="teamColour">If set to <c>true</c> display player names etc. in the team colour; otherwise display them in the HUD colour.</param>
        protected void DrawPlayer(PSCharacter player, Boolean teamColour)
        {
            // The local player is found by comparing references against the GameScreen character
            // at LocalPlayerIndex.
            if (player == CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex])
            {
                m_backColour = Color.DarkGray;
            }
            else
            {
                m_backColour = Color.Black;
            }
            // Team mode uses the team's colour; otherwise the player's own colour is used.
            if (teamColour)
            {
                m_colour = new Color(CurrentGame.GameScreen.RuleSet.Teams[player.TeamID].TeamColour);
            }
            else
            {
                m_colour = new Color(player.Colour);
            }

            // A colour with all four components zero would draw nothing, so it becomes
            // semi-transparent at alpha 120: black for the local player, whose outline is dark
            // gray, and dark gray for everyone else.
            if (m_colour.ToVector4() == Vector4.Zero)
            {
                m_colour = Color.DarkGray;
                if (player == CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex])
                {
                    m_colour = Color.Black;
                    m_colour.A = 120;
                }
                else
                {
                    m_colour.A = 120;
                }
            }

            FenmeNia.ScreenSystem.ScreenManager.DrawOutlinedString(FenmeNia.ScreenSystem.ScreenManager.TextFont, player.Name, m_namePosition, m_colour, m_backColour);

            // Status defaults to Dead and becomes Alive for a living player. Exploding overrides
            // both when either detonate flag is set in the current actions.
            string status = FenmeNia.Global.m_UIText["Dead"];

            if (!player.IsDead)
            {
                status = FenmeNia.Global.m_UIText["Alive"];
            }

            if ((player.CurrentState.Actions & ActionStates.Detonate) != 0 || (player.CurrentState.Actions & ActionStates.DetonateCharge) != 0)
            {
                status = FenmeNia.Global.m_UIText["Exploding"];
            }

            m_scorePosition.X = m_scoreX;
            // Score and status share the name's Y so the three texts form one row; status keeps
            // the centre X set by LoadContent or the last reset.
            m_scorePosition.Y = m_statusPosition.Y = m_namePosition.Y;
            FenmeNia.ScreenSystem.ScreenManager.DrawOutlinedString(FenmeNia.ScreenSystem.ScreenManager.TextFont, status, m_statusPosition, m_colour, m_backColour);

            m_score = System.Math.Round(player.BankedScore, 2).ToString();
            // Right-aligns the score so its right edge sits at m_scoreX; for example, a
            // 30-pixel-wide string starts at m_scoreX - 30.
            m_scorePosition.X -= FenmeNia.ScreenSystem.ScreenManager.TextFont.MeasureString(m_score).X;
            FenmeNia.ScreenSystem.ScreenManager.DrawOutlinedString(FenmeNia.ScreenSystem.ScreenManager.TextFont, m_score, m_scorePosition, m_colour, m_backColour);
            DrawPlayerIcons(player, m_namePosition);

            // Advances one text line so the next DrawPlayer call draws below this one.
            m_namePosition.Y += FenmeNia.ScreenSystem.ScreenManager.TextFont.LineSpacing;
        }

        protected virtual void DrawPlayerIcons(PSCharacter player, Vector2 namePosition)
        {
            // Only the player at rank 0 with a positive banked score gets the crown, so nobody
            // gets one while every score is zero or below.
            if (player.BankedScore > 0 && GameplayScreen.Instance.Ranking.FindPlayerRank(player.PlayerIndex) == 0)
            {
                // Placed 5 pixels left of the name, with its top one text line above the name's Y,
                // and tinted gold.
                FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.Draw(m_crownTexture, new Rectangle((int)(namePosition.X - (m_crownTexture.Width + 5)), (int)namePosition.Y - FenmeNia.ScreenSystem.ScreenManager.TextFont.LineSpacing, m_crownTexture.Width, m_crownTexture.Height), Color.Gold);
            }
        }
    }

    public class CTFScoreBoard : ScoreBoard
    {
        /// <summary>
        /// Two flag textures: index 0 is blue and index 1 is red.
        /// </summary>
        private Texture2D[] m_flagIcon;

        public override void LoadContent(ContentManager cm)
        {
            base.LoadContent(cm);
            m_flagIcon = new Texture2D[2];
            m_flagIcon[0] = cm.Load<Texture2D>("Content/Textures/UI/InGameHUD/flag_icon_blue");
            m_flagIcon[1] = cm.Load<Texture2D>("Content/Textures/UI/InGameHUD/flag_icon_red");
        }

        protected override void DrawPlayerIcons(PSCharacter player, Vector2 namePosition)
        {
            // Only players the rule set marks as round leader for their team get an icon; the base
            // class's crown is not drawn in this override.
            if (GameplayScreen.Instance.RuleSet.IsRoundLeader(player.PlayerIndex, player.TeamID))
            {
                // XOR with 1 swaps the index, so team 0 shows index 1 (the red flag) and team 1
                // shows the blue one.
                byte flagIndex = (byte)(player.TeamID ^ 1);
                // Drawn at 20% scale left of the name with a 5-pixel gap; a 100-pixel-wide icon
                // becomes 20 wide and starts 25 pixels left of the name.
                FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.Draw(m_flagIcon[flagIndex], new Rectangle((int)(namePosition.X - ((m_flagIcon[flagIndex].Width * 0.2f) + 5)), (int)namePosition.Y, (int)(m_flagIcon[flagIndex].Width * 0.2f), (int)(m_flagIcon[flagIndex].Height * 0.2f)), Color.White);
            }
        }
    }

    public class RedvsBluesScoreBoard : ScoreBoard
    {
        /// <summary>
        /// Team groupings and team scores are not shown here: positions are reset and every player
        /// is listed in RankedPlayers order in their own colour, as in DrawFreeForAll.
        /// </summary>
        protected override void DrawTeams()
        {
            m_namePosition.X = m_nameX;
            m_namePosition.Y = m_startingY;
            m_scorePosition.X = m_scoreX;
            m_scorePosition.Y = m_startingY;
            m_statusPosition.X = m_statusX;
            m_statusPosition.Y = m_startingY;

            if (GameplayScreen.Instance.Characters != null)
            {
                for (byte i = 0; i < GameplayScreen.Instance.Ranking.RankedPlayers.Count; ++i)
                {
                    DrawPlayer(GameplayScreen.Instance.Characters[GameplayScreen.Instance.Ranking.RankedPlayers[i]], false);
                }
            }
        }
    }
}
