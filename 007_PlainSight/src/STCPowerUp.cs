/*
 * A tutorial combat subtask, built with 1 as the base's final argument, that counts as
 * accomplished once the local player's character has this power-up active.
 */
namespace PlainSight
{
    public class STCPowerUp : STCombat
    {
        private PowerUpType powerUp;

        public STCPowerUp(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete, PowerUpType powerUp)
            : base(tutorial, pending, working, complete, inputPending, inputComplete, 1)
        {
            this.powerUp = powerUp;
        }

        protected override bool IsSubTaskAccomplished()
        {
            // The local player's index selects their character from the game screen's character
            // list.
            return CurrentGame.GameScreen.Characters[(int)CurrentGame.GameScreen.LocalPlayerIndex].CurrentState.ActivePowerUp == powerUp;
        }
    }
}
