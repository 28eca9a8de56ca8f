/*
 * Resolves melee hits between server-side characters on each call to TestCombatCollisions. For
 * each active attacker that is locked onto a target and mid-attack, it first lets another active,
 * blocking player in range intercept the hit, unless the attacker has PowerAttack. It then checks
 * the target's state and range, then line of sight against the level's mesh octree, and finally
 * picks one outcome: blocked, repelled, or a successful attack passed to the rule set. The static
 * attackerState and victimState are scratch state set by the loop and read by BlockAttack,
 * AttackBlocked and AttackRepelled, so those helpers only make sense when called from this path.
 */
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Collision;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Entities.CollisionShapes;

namespace PlainSight
{
    public static class CombatSystem
    {
        #region Fields

        private static float squaredDistanceBetweenPlayers;
        /// <summary>
        /// Reusable buffer that receives mesh-part indices from the octree query, with room for 256
        /// hits.
        /// </summary>
        private static ushort[] meshPartIndices = new ushort[256];

        private static Segment obstructionSegment;

        private static PSCharacterState attackerState;
        private static PSCharacterState victimState;

        #endregion

        #region Static

        static CombatSystem()
        {
            squaredDistanceBetweenPlayers = 0;

            obstructionSegment = new Segment(Vector3.Zero, Vector3.Zero);
        }

        #endregion

        #region GameScreen

        public static void TestCombatCollisions(PSServerCharacter[] players)
        {
            // The byte counter wraps after 255, so the loop ends only while players.Length is at
            // most 255; 255 is also the no-target value of LockTarget.
            for (byte i = 0; i < players.Length; i++)
            {
                if (players[i] != null && players[i].Character.IsActive)
                {
                    attackerState = players[i].StateStack.PeekState();

                    // LockTarget 255 means no target; attackers in the flourish part of an attack,
                    // or whose target slot is empty, are skipped.
                    if (attackerState.LockTarget != 255 && players[attackerState.LockTarget] != null && attackerState.IsActive(ActionStates.Attack) && !attackerState.IsActive(ActionStates.AttackFlourish))
                    {
                        bool blocked = false;

                        // A power attack can't be intercepted by bystanders and goes straight to
                        // the target checks below.
                        if (attackerState.ActivePowerUp != PowerUpType.PowerAttack)
                        {
                            for (byte j = 0; j < players.Length && !blocked; j++)
                            {
                                if (players[j] != null && players[j].Character != null && players[j].Character.IsActive && j != i)
                                {
                                    victimState = players[j].StateStack.PeekState();

                                    squaredDistanceBetweenPlayers = (players[i].Character.OuterCollisionSphere.actualState.Position - players[j].Character.OuterCollisionSphere.actualState.Position).LengthSquared();

                                    // The range test adds the squared radii rather than squaring
                                    // their sum: shield radius 3 and combat radius 2 give 9 + 4 =
                                    // 13, so interception happens under about 3.6 units, not 5.
                                    if (victimState.IsActive(ActionStates.Block) && squaredDistanceBetweenPlayers < players[j].Character.ShieldRadiusSquared + players[i].Character.SquaredCombatRadius)
                                    {
                                        if (CombatSystem.BlockAttack(players[j], players[i]))
                                        {
                                            // Only a third party stopping the hit earns the
                                            // defend-other achievement, not the target blocking
                                            // its own attacker; the first successful block ends
                                            // the search.
                                            if (attackerState.LockTarget != j) CurrentGame.GameScreen.Server.SendAchievementToClient(j, EAchievements.ACH_DEFEND_OTHER);

                                            blocked = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (!blocked)
                        {
                            // victimState is reloaded for the target because the bystander loop
                            // may have left it on another player, and TestSingleCombatCollision
                            // reads it.
                            victimState = players[attackerState.LockTarget].StateStack.PeekState();

                            if (players[attackerState.LockTarget].Character.IsActive && !victimState.IsActive(ActionStates.AttackFlourish) && !victimState.IsActive(ActionStates.Dead))
                            {
                                squaredDistanceBetweenPlayers = (players[i].Character.OuterCollisionSphere.actualState.Position - players[attackerState.LockTarget].Character.OuterCollisionSphere.actualState.Position).LengthSquared();

                                if (squaredDistanceBetweenPlayers < players[i].Character.SquaredCombatRadius + players[attackerState.LockTarget].Character.SquaredCombatRadius)
                                {
                                    TestSingleCombatCollision(players[i], players[attackerState.LockTarget]);
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void TestSingleCombatCollision(PSServerCharacter player1, PSServerCharacter player2)
        {

            #region Obstruction Test

            obstructionSegment.Origin = player1.Character.OuterCollisionSphere.actualState.Position;
            // The segment runs from centre to centre, and its bounding box is rebuilt before the
            // octree query so only nearby mesh parts are tested.
            obstructionSegment.Delta = player2.Character.OuterCollisionSphere.actualState.Position - player1.Character.OuterCollisionSphere.actualState.Position;
            obstructionSegment.Length = obstructionSegment.Delta.Length();
            obstructionSegment.ResetAABox();

            ushort nbrOfMeshPartsIntersecting = Level.Instance.MeshPartOctree.GetMeshesIntersectingAABox(ref meshPartIndices, ref obstructionSegment.AABox);

            for (int i = 0; i < nbrOfMeshPartsIntersecting; i++)
            {
                MeshPartEntity currentMeshPart = Level.Instance.MeshPartOctree.MeshParts[meshPartIndices[i]];
                CollisionMesh collisionMesh = (CollisionMesh)currentMeshPart.CollisionShapes[0];

                // Any level geometry between the two cancels the exchange entirely, with no block
                // or repel.
                if (collisionMesh.SegmentIntersectFindAny(obstructionSegment))
                {
                    return;
                }
            }

            #endregion

            // The power-attack rules apply only while the attacker's PowerUpCounter is above 0;
            // otherwise the attack is handled as a normal one below.
            if (attackerState.ActivePowerUp == PowerUpType.PowerAttack && player1.PowerUpCounter > 0)
            {
                // Big only protects while the victim's counter is above 1200, and it counts as a
                // passive block, so no perk score is awarded.
                if (victimState.ActivePowerUp == PowerUpType.Big && player2.PowerUpCounter > 1200)
                {
                    AttackBlocked(player2, player1, false);
                }
                else if (victimState.ActivePowerUp == PowerUpType.ConstantShield)
                {
                    // A shielded victim cancels the attacker's power attack, and the power-up
                    // counter is reset.
                    player2.CurrentFrameState.ActivePowerUp = PowerUpType.None;

                    // Both the victim's current-frame state and its peeked state lose their
                    // power-up, while the counter that is zeroed belongs to the attacker.
                    victimState.ActivePowerUp = PowerUpType.None;
                    player1.PowerUpCounter = 0;

                    AttackBlocked(player2, player1, false);
                }
                else
                {
                    // Against a power attack, only a blocker with MegaPerkDefensive can block; if
                    // BlockAttack fails here, the attack has no effect on this call.
                    if (victimState.IsActive(ActionStates.Block) && player2.Character.m_perkSystem.HasPerk("MegaPerkDefensive"))
                    {
                        BlockAttack(player2, player1);
                    }
                    else if (victimState.ActivePowerUp == PowerUpType.PowerAttack && player2.PowerUpCounter > 0 && victimState.IsActive(ActionStates.Attack) && victimState.LockTarget == player1.PlayerIndex)
                    {
                        // Two power attacks aimed at each other end in a mutual repel.
                        AttackRepelled(player1, player2);
                    }
                    else
                    {
                        // The achievement applies outside the RedVersusBlues rule set, when the
                        // victim is stealthed and the attacker's unbanked score is at
                        // PSScoring.MaxScore.
                        if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.RedVersusBlues && victimState.ActivePowerUp == PowerUpType.Stealth && attackerState.UnbankedScore == PSScoring.MaxScore)
                        {
                            CurrentGame.GameScreen.Server.SendAchievementToClient(player1.PlayerIndex, EAchievements.ACH_HATE_CRIME);
                        }

                        CurrentGame.GameScreen.RuleSet.SuccessfulAttack(player1, player2);
                    }
                }
            }
            else if (victimState.ActivePowerUp == PowerUpType.ConstantShield || (victimState.ActivePowerUp == PowerUpType.Big && player2.PowerUpCounter > 1200))
            {
                AttackBlocked(player2, player1, false);
            }
            else
            {
                // A failed block, once shield ticks are used up, falls through to the successful
                // attack at the end.
                if (victimState.IsActive(ActionStates.Block))
                {
                    if (BlockAttack(player2, player1))
                    {
                        return;
                    }
                }
                else if (victimState.IsActive(ActionStates.Attack) && victimState.LockTarget == player1.PlayerIndex)
                {
                    // A victim attacking back with an active power attack wins the exchange, so
                    // the roles flip; otherwise both players are repelled.
                    if (victimState.ActivePowerUp == PowerUpType.PowerAttack && player2.PowerUpCounter > 0)
                    {
                        CurrentGame.GameScreen.RuleSet.SuccessfulAttack(player2, player1);
                    }
                    else
                    {
                        AttackRepelled(player1, player2);
                    }
                    return;
                }

                CurrentGame.GameScreen.RuleSet.SuccessfulAttack(player1, player2);
            }
        }

        /// <summary>
        /// Perform a block by the blocker against the attacker, in later code this could be an indirect or melee block depending on the distance.
        /// </summary>
        /// <param name="blocker">The player blocking, for now there will always be blocker and attacker. Depending on the future of the game,these split may not be necessary. It would be nice to say: We are blocking, that is all.</param>
        /// <param name="attacker">The player attacking.</param>
        /// <returns>Success/Fail</returns>
        private static bool BlockAttack(PSServerCharacter blocker, PSServerCharacter attacker)
        {
            // Without MegaPerkDefensive, each blocked hit costs 20 ticks; with a 60-tick duration
            // the first two hits are blocked (20, 40) and the third fails at 60. With the perk no
            // ticks are added. victimState must hold the blocker's state here.
            if (!blocker.Character.m_perkSystem.HasPerk("MegaPerkDefensive"))
                victimState.BlockTicks += 20;


            if (victimState.BlockTicks < blocker.Character.ShieldDurationTicks)
            {
                AttackBlocked(blocker, attacker, true);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Attack blocked, reflect a player.
        /// </summary>
        /// <param name="blocker">The player blocking, for now there will always be blocker and attacker. Depending on the future of the game,these split may not be necessary. It would be nice to say: We are blocking, that is all.</param>
        /// <param name="attacker">The player attacking.</param>
        /// <param name="activeBlock">This should be set to true if the player is actively holding the block and was was not hit by a fish eye ghost.</param>
        private static void AttackBlocked(PSServerCharacter blocker, PSServerCharacter attacker, bool activeBlock)
        {
            // The direction points from blocker to attacker, and the attacker's velocity is
            // mirrored about it, so an attacker heading straight in bounces straight back.
            Vector3 attackerNormalised = attacker.Character.OuterCollisionSphere.actualState.Position - blocker.Character.OuterCollisionSphere.actualState.Position;
            Global.SafeNormalise(ref attackerNormalised);
            attacker.SetVelocity(Vector3.Reflect(attackerState.Velocity, attackerNormalised));
            attacker.SetActions(ActionStates.Repelled);


            CurrentGame.GameScreen.Server.PlayerEventMessage(NetworkOperations.BlockSuccessful, blocker.PlayerIndex, attacker.PlayerIndex);

            if (CurrentGame.GameScreen.Chat != null)
                CurrentGame.GameScreen.Chat.BlockSuccessMessage(blocker.PlayerIndex, attacker.PlayerIndex);


            // The visual push plays only on a host that isn't a dedicated server.
            if (!CurrentGame.GameScreen.IsDedicatedServer)
                GameplayScreen.Instance.PlayerVisualRepulsion(attacker.PlayerIndex, blocker.PlayerIndex);

            // Only an active block with MegaPerkDefensive earns 1 unbanked point; the passive
            // blocks from Big or ConstantShield pass false.
            if (activeBlock && blocker.Character.m_perkSystem.HasPerk("MegaPerkDefensive"))
                blocker.IncrementUnbankedScore(1);
        }

        private static void AttackRepelled(PSServerCharacter player1, PSServerCharacter player2)
        {
            /*
             * Account for scale difference.
             */
            Vector3 player1Vel = attackerState.Velocity;
            // Velocities are swapped and scaled by the ratio of reduced scales: if player1 has
            // scale 1 and player2 has scale 2, player1 gets twice player2's velocity and player2
            // gets half of player1's.
            player1.SetVelocity(victimState.Velocity * (player2.Character.ReducedScale / player1.Character.ReducedScale));
            player2.SetVelocity(player1Vel  * (player1.Character.ReducedScale / player2.Character.ReducedScale));

            player1.SetActions(ActionStates.Repelled);
            player2.SetActions(ActionStates.Repelled);


            CurrentGame.GameScreen.Server.PlayerEventMessage(NetworkOperations.Repel, player1.PlayerIndex, player2.PlayerIndex);

            if (CurrentGame.GameScreen.Chat != null)
                CurrentGame.GameScreen.Chat.RepelMessage(player1.PlayerIndex, player2.PlayerIndex);
        }

        #endregion
    }
}
