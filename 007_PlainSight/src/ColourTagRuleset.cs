using FenmeNia;
using FenmeNia.Entities.GameEntities;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using GameEntities = FenmeNia.Entities.GameEntities;

namespace PlainSight
{
    /// <summary>
    /// Colour-tag rules: players own level mesh parts in litMeshes, indexed by player, and their
    /// banked score tracks the share of total surface area they hold.
    /// </summary>
    public class ColourTagRuleset : IRuleSet
    {
        /// <summary>
        /// List of PSTeams
        /// </summary>
        private PSTeam[] teams;

        /// <summary>
        /// List of coverage of each character
        /// </summary>
        private float[] coverage;

        /// <summary>
        /// Meshes lit by each team
        /// </summary>
        private List<int>[] litMeshes;

        /// <summary>
        /// Reference to user interface scoreboard
        /// </summary>
        private ScoreBoard m_scoreBoard;

        /// <summary>
        /// Reference to user interface scoreboard
        /// </summary>
        public ScoreBoard ScoreBoard
        {
            get
            {
                return m_scoreBoard;
            }
            set
            {
                m_scoreBoard = value;
            }
        }

        /// <summary>
        /// Get a list of teams
        /// </summary>
        public PSTeam[] Teams
        {
            get
            {
                return teams;
            }
        }

        /// <summary>
        /// Initialise a new instance of the ColourTagRuleset class
        /// </summary>
        public ColourTagRuleset()
        {
            if (Global.devData.teamPlay.active)
            {
                // In team play there is one team per configured team and members join the smallest
                // team; otherwise each player is their own team, indexed by player index.
                teams = new PSTeam[NetManager.Instance.GameInfo.NumberOfTeams];
            }
            else
            {
                teams = new PSTeam[NetManager.Instance.GameInfo.MaxPlayers];
            }

            // coverage and litMeshes are always sized by MaxPlayers, even in team play, because
            // they are indexed by player index and not by team.
            coverage = new float[NetManager.Instance.GameInfo.MaxPlayers];
            litMeshes = new List<int>[NetManager.Instance.GameInfo.MaxPlayers];
            for (byte index = 0; index < litMeshes.Length; index++)
            {
                litMeshes[index] = new List<int>();
            }

            for (byte index = 0; index < teams.Length; ++index)
            {
                // Each team index must have an entry in PSConstants.ColourMap, so the map needs at
                // least as many colours as there are teams.
                teams[index] = new PSTeam(PSConstants.ColourMap[index].ToVector4());
            }
            
            PSScoring.SetupScoring(1, NetManager.Instance.GameInfo.MaxScore);
        }

        /// <summary>
        /// Load ruleset specific content
        /// </summary>
        /// <param name="content">The content manager</param>
        public void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content)
        {
        }

        /// <summary>
        /// Reset the ruleset back to its original state
        /// </summary>
        public void Reset()
        {
            for (byte index = 0; index < teams.Length; ++index)
            {
                teams[index].UnbankedScore = 0.0f;
                teams[index].BankedScore = 0.0f;
            }

            for (byte index = 0; index < litMeshes.Length; index++)
            {
                litMeshes[index].Clear();
            }

            // Array.Initialize does nothing for a float array, because it only runs value-type
            // constructors. coverage keeps its values here.
            coverage.Initialize();
        }

        /// <summary>
        /// Clean references
        /// </summary>
        public void Unload()
        {
            m_scoreBoard = null;

            if (teams != null)
            {
                for (byte index = 0; index < teams.Length; index++)
                {
                    // Members are cleared before the slot is nulled so that anything still holding
                    // a PSTeam does not keep stale player indices.
                    teams[index].TeamMembers.Clear();
                    teams[index] = null;
                }
                teams = null;
            }
        }

        /// <summary>
        /// Called when a new player joins the game
        /// </summary>
        /// <param name="playerIndex">The player index which corresponds to the player's spec pack</param>
        public void PlayerJoined(byte playerIndex)
        {
        }

        /// <summary>
        /// Called when a player quits
        /// </summary>
        /// <param name="playerIndex">The player index which corresponds to the player's spec pack</param>
        public void PlayerQuit(byte playerIndex)
        {
            // the quitter gives up the meshes they owned
            litMeshes[playerIndex].Clear();

            //if only one player is left
            if (NetManager.Instance.ActiveCharacters <= 1)
            {
                // With one player or fewer left, scores, owned meshes and power-ups are all
                // dropped, and the round goes back to waiting for players.
                Reset();

                for (int i = GameEntities.Level.Instance.PowerUps.Length - 1; i >= 0; --i)
                {
                    GameEntities.Level.Instance.PowerUps[i].IsActive = false;
                }

                //issue a server level command to reset the round
                CurrentGame.GameScreen.Server.SetRound(GameRoundStatus.WaitingForPlayers, 0.0, 0.0);

                return;
            }
        }

        /// <summary>
        /// Server Call to allow a player to change teams
        /// </summary>
        /// <param name="playerIndex">The player index which corresponds to the player's spec pack</param>
        public void ServerChangeTeam(byte playerIndex)
        {

        }

        /// <summary>
        /// Client Call to allow a player to change teams
        /// </summary>
        /// <param name="playerIndex">The player index which corresponds to the player's spec pack</param>
        public void ClientChangeTeam(byte playerIndex)
        {
        }

        /// <summary>
        /// Update the ruleset
        /// </summary>
        /// <param name="elapsedTime">The elapsed game time</param>
        public void Update(float elapsedTime)
        {
            /* Scale each team member by their unbanked score and total the team's banked score. */
            for (byte index = 0; index < teams.Length; index++)
            {
                // The name scale is misleading: this is the running total of the members' banked
                // scores, which becomes the team's banked score.
                float scale = 0;

                for (byte player = 0; player < teams[index].TeamMembers.Count; player++)
                {
                    // lookup the player in the registry and scale it accordingly
                    CurrentGame.GameScreen.Characters[teams[index].TeamMembers[player]].Scale = PSScoring.GetScale(CurrentGame.GameScreen.Characters[teams[index].TeamMembers[player]].CurrentState.UnbankedScore);

                    // The sum reads the PSCharacter BankedScore, while the scale above uses
                    // CurrentState.UnbankedScore.
                    scale += ((PSCharacter)CurrentGame.GameScreen.Characters[teams[index].TeamMembers[player]]).BankedScore;
                }

                teams[index].BankedScore = scale;
            }
        }

        /// <summary>
        /// Get a Team ID
        /// </summary>
        /// <param name="playerID">The player index which corresponds to the player's spec pack</param>
        /// <returns>The team's ID for the specified player</returns>
        public byte GetTeamID(byte playerID)
        {
            // if not teamplay then we dont need to do this
            if (!Global.devData.teamPlay.active)
            {
                // Outside team play the team index is the player index, so playerID must be less
                // than teams.Length, which is MaxPlayers.
                teams[playerID].AddMember(playerID);

                return playerID;
            }

            int minCount = Int32.MaxValue;
            // 255 stays only if every team has Int32.MaxValue members, or if there are no teams,
            // and in that case the indexing below throws.
            byte teamID = 255;

            // find the team with the least amount of members 
            for (byte index = 0; index < teams.Length; ++index)
            {
                // The strict less-than means ties go to the lowest team index. For example, member
                // counts {2,1,1} pick team 1.
                if (teams[index].TeamMembers.Count < minCount)
                {
                    minCount = teams[index].TeamMembers.Count;
                    teamID = index;
                }
            }

            // add the player to this team ...
            teams[teamID].AddMember(playerID);
            // and update their colour
            CurrentGame.GameScreen.Characters[playerID].Colour = teams[teamID].TeamColour;

            return teamID;
        }

        /// <summary>
        /// Update a character's level of coverage of meshes
        /// </summary>
        /// <param name="meshParts">The meshParts within the level</param>
        /// <param name="character">The PSCharacter to update</param>
        /// <param name="elapsedTime">The game time elapsed</param>
        public void UpdateContactMesh(MeshPartEntity[] meshParts, PSCharacter character, float elapsedTime)
        {
            // -1 means the character is touching no mesh. The upper bound check guards against an
            // index from a different level's mesh array.
            if (character.contactMeshPart != -1 && character.contactMeshPart < meshParts.Length)
            {
                // A contested part is owned by nobody: every player standing on it who also owned
                // it loses it, together with its share of score.
                if (meshParts[character.contactMeshPart].CharactersInContact > 1)
                {
                    for (byte index = 0; index < litMeshes.Length; index++)
                    {
                        if (index != character.PlayerIndex && CurrentGame.GameScreen.Characters[index].contactMeshPart == character.contactMeshPart)
                        {
                            // Only the host adjusts score, while every peer updates litMeshes. The
                            // score delta is the part's percentage of total area; for example, 5
                            // of 200 area units is 2.5 points.
                            if (litMeshes[index].Remove(character.contactMeshPart) && NetManager.Instance.IsHosting)
                            {
                                CurrentGame.GameScreen.Characters[index].CurrentState.BankedScore -= meshParts[character.contactMeshPart].SurfaceArea / GameEntities.Level.Instance.TotalSurfaceArea * 100.0f;
                            }

                            // This runs once per other contacting player, but because Remove
                            // succeeds only the first time, the toucher is deducted at most once.
                            if (litMeshes[character.PlayerIndex].Remove(character.contactMeshPart) && NetManager.Instance.IsHosting)
                            {
                                CurrentGame.GameScreen.Characters[character.PlayerIndex].CurrentState.BankedScore -= meshParts[character.contactMeshPart].SurfaceArea / GameEntities.Level.Instance.TotalSurfaceArea * 100.0f;
                            }
                        }
                    }
                }
                else
                {
                    // if it isnt already part of the team
                    if (!litMeshes[character.PlayerIndex].Contains(character.contactMeshPart))
                    {
                        // Glow, ownership and score are applied only on first claim, so standing
                        // on an owned part does not keep adding score.
                        meshParts[character.contactMeshPart].ApplyGlow(character.Colour);

                        // Add to lit Meshes
                        litMeshes[character.PlayerIndex].Add(character.contactMeshPart);

                        // remove from tracking if another player has tagged it
                        for (byte index = 0; index < litMeshes.Length; index++)
                        {
                            // A part has at most one owner, so a claim takes it away from any
                            // previous owner and subtracts that owner's share.
                            if (index != character.PlayerIndex && litMeshes[index].Remove(character.contactMeshPart))
                            {
                                if (NetManager.Instance.IsHosting)
                                {
                                    CurrentGame.GameScreen.Characters[index].CurrentState.BankedScore -= meshParts[character.contactMeshPart].SurfaceArea / GameEntities.Level.Instance.TotalSurfaceArea * 100.0f;
                                }
                            }
                        }

                        if (NetManager.Instance.IsHosting)
                        {
                            character.CurrentState.BankedScore += meshParts[character.contactMeshPart].SurfaceArea / GameEntities.Level.Instance.TotalSurfaceArea * 100.0f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Successful attack, update score
        /// </summary>
        /// <param name="attacker">The dealer of attack</param>
        /// <param name="victim">The receiver of the attack</param>
        public void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim)
        {
            attacker.AttackSuccess(victim, 1.0f, true);

            PSCharacterState tempState = victim.StateStack.PeekState();

            if (!GameEntities.ActionStateHelper.Test(tempState.Actions, GameEntities.ActionStates.Dead))
            {
                // Make victim jump
                victim.SetVelocity((Global.SafeNormalise(attacker.CurrentFrameState.Velocity)) * attacker.Character.Scale);
                victim.SetActive(GameEntities.ActionStates.Jump);
            }
        }

        /// <summary>
        /// Collision with an explosion character.
        /// </summary>
        /// <param name="detonator">The character throwing the bomb</param>
        /// <param name="victim">The character that has just been hit</param>
        /// <returns>returns false if a collision with the particular character has already occurred</returns>
        public bool ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim)
        {
            // if its first time hitting
            if (!detonator.DetonationVictims.Contains(victim))
            {
                // add to list of victims
                detonator.DetonationVictims.Add(victim);

                // steal meshes
                int count;
                // The victim's parts are copied to the detonator and then recoloured. The
                // detonator cannot already own any of them, since ownership is exclusive.
                for (count = 0; count < litMeshes[victim.PlayerIndex].Count; count++)
                {
                    litMeshes[detonator.PlayerIndex].Add(litMeshes[victim.PlayerIndex][count]);
                    GameEntities.Level.Instance.MeshPartOctree.MeshParts[litMeshes[victim.PlayerIndex][count]].ApplyGlow(detonator.Character.Colour);
                }
                // The clear must come after the loop, because the loop reads the victim's list by
                // index.
                litMeshes[victim.PlayerIndex].Clear();

                // kill the character
                victim.Die();

                // collect banked score
                PSCharacterState detStatePeek = detonator.StateStack.PeekState();
                // The victim's whole banked score moves to the detonator, so the total banked
                // score stays the same after a steal.
                PSCharacterState victStatePeek = victim.StateStack.PeekState();
                detStatePeek.BankedScore += victStatePeek.BankedScore;
                victStatePeek.BankedScore = 0.0f;
               
                return true;
            }

            // A victim is counted once per detonation. Repeat collisions within the same explosion
            // neither steal nor kill again.
            return false;
        }

        /// <summary>
        /// Explosion has completed in its animation
        /// </summary>
        /// <param name="detonator">The character throwing the bomb</param>
        public void ExplosionCompleted(PSServerCharacter detonator)
        {
            // make the detonator perish too
            detonator.Die();
        }

        /// <summary>
        /// A player has triggered an event
        /// </summary>
        /// <param name="triggerNo">The trigger number</param>
        /// <returns>Returns true if this is the End Game Trigger</returns>
        public bool PlayerTriggerHit(int triggerNo)
        {
            // dont respond as we dont use triggers
            return false;
        }

        /// <summary>
        /// Read a rule related message from another player
        /// </summary>
        /// <param name="message">The message that has arrived</param>
        public void ReadRuleUpdate(NetBuffer message)
        {
            // no rules to update other than default handling
        }

        /// <summary>
        /// Check whether the specified player is the game leader
        /// </summary>
        /// <param name="playerID">The player index which corresponds to the player's spec pack</param>
        /// <param name="teamID">The team ID the player belongs</param>
        /// <returns>Returns true if the specified player is the game leader</returns>
        public bool IsGameLeader(byte playerID, byte teamID)
        {
            // no concept of game leader in this game mode
            return false;
        }

        /// <summary>
        /// Check whether the specified player is the round leader
        /// </summary>
        /// <param name="playerID">The player index which corresponds to the player's spec pack</param>
        /// <param name="teamID">The team ID the player belongs</param>
        /// <returns>Returns true if the specified player is the round leader</returns>
        public bool IsRoundLeader(byte playerID, byte teamID)
        {
            // no concept of round leader in this game mode
            return false;
        }

        /// <summary>
        /// A player picked up a power up
        /// </summary>
        /// <param name="playerID">The player index which corresponds to the player's spec pack</param>
        /// <param name="powerUpID">The power up ID corresponding to which power up was picked up</param>
        public void PickUpPowerup(byte playerID, byte powerUpID)
        {
            CurrentGame.GameScreen.Server.PickupPowerup(playerID, powerUpID);
        }

        /// <summary>
        /// Draw the UI specific for this ruleset
        /// </summary>
        public void DrawUI()
        {
        }

        /// <summary>
        /// are character perks to be allowed at all in this ruleset/scoring system etc
        /// </summary>
        public bool AllowPerks
        {
            get { return true; }
        }

        /// <summary>
        /// Can perks be used by this character
        /// </summary>
        public bool AreCharacterPerksDisabled(byte playerID)
        {
            return false;
        }

        /// <summary>
        /// Other players in a bomb explosion vicinity evaluate their proximity to the bomb explosion.
        /// </summary>
        /// <param name="player">The player.</param>
        public void SpecialCollision(PSCharacter player)
        {
        }

        /// <summary>
        /// Draw any additional objects in ruleset
        /// </summary>
        /// <param name="effect">The effect to use for drawing</param>
        public void DrawObjects(ref Microsoft.Xna.Framework.Graphics.Effect effect)
        {
        }
    }
}
