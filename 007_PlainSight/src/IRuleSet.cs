/*
 * Contract that each game mode implements, owning its teams and scoreboard. It has load, reset,
 * update and unload steps, and it receives hooks for attacks, explosions, triggers, powerups, and
 * players joining, quitting or changing team. It reads mode-specific updates from network buffers
 * and draws its own objects and UI. It also decides whether perks are allowed and who leads.
 */
using Lidgren.Network;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PlainSight
{
    public interface IRuleSet
    {
        PSTeam[] Teams { get; }
        ScoreBoard ScoreBoard { get; }

        void LoadContent(ContentManager content);
        void Reset();
        void Unload();
        void Update(float elapsedTime);
        byte GetTeamID(byte playerID);
        void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim);
        bool ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim);
        void ExplosionCompleted(PSServerCharacter detonator);
        bool PlayerTriggerHit(int triggerNo);
        /// <summary>
        /// Each mode decides the layout of its own update message within the Lidgren buffer.
        /// </summary>
        void ReadRuleUpdate(NetBuffer message);
        void PlayerJoined(byte playerID);
        void PlayerQuit(byte playerID);
        void ServerChangeTeam(byte playerID);
        void ClientChangeTeam(byte playerID);
        bool IsGameLeader(byte playerID, byte teamID);
        bool IsRoundLeader(byte playerID, byte teamID);
        void PickUpPowerup(byte playerID, byte powerUpID);
        void SpecialCollision(PSCharacter player);
        /// <summary>
        /// The effect is passed by reference, so an implementation can change which Effect the
        /// caller holds.
        /// </summary>
        void DrawObjects(ref Effect effect);
        void DrawUI();
        bool AllowPerks { get; }
        bool AreCharacterPerksDisabled(byte playerID);
    }
}
