/*
 * Shows the current game's scoreboard as a screen kept on top. It loads the scoreboard's content
 * with this screen's ContentManager and draws it in the 2D pass, while the 3D pass draws nothing.
 */
using System;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    public class ScoreScreen : GameScreen
    {
        public ScoreScreen()
            : base(false)
        {
            KeepOnTop = true;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            CurrentGame.GameScreen.RuleSet.ScoreBoard.LoadContent(ContentManager);
        }

        public override void HandleInput()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void Draw3D()
        {
        }

        public override void Draw2D()
        {
            CurrentGame.GameScreen.RuleSet.ScoreBoard.Draw();
        }
    }
}
