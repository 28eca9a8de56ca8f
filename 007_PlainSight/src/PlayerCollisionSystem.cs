/*
 * Resolves one player's movement against the level and against other players, updating position,
 * velocity, rotation and action state through ref parameters. TestWorldCollisions repeats the
 * octree test up to numberOfLoops times and stops at the first pass without contact. On the host
 * it then checks trigger points, active power-ups and the rule set's special collisions.
 * TestPlayerCollisions tests one player against each other live player. Both methods do nothing
 * for a player who is inactive or dead.
 */
using Microsoft.Xna.Framework;
using FenmeNia.Collision;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Contains Methods handling collision system for player movement.
    /// </summary>
    public static class PlayerCollisionSystem
    {
        /// <summary>
        /// contactMeshPart is set to -1 only when the first pass finds no contact and the player is
        /// not slamming; otherwise it keeps whatever the octree test left in it.
        /// </summary>
        public static void TestWorldCollisions(Vector3 oldPos, Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, ref ActionStates actions, ref int contactMeshPart,
            PSCharacter player, int numberOfLoops, float elapsedTime)
        {
            //possible Collision if the player is still alive and not in a flying state
            if (player.IsActive && !ActionStateHelper.Test(actions, ActionStates.Dead))
            {
                // Each pass starts from the position and velocity the previous pass corrected, so
                // several passes can settle contacts with more than one surface.
                for (byte i = 0; i < numberOfLoops; i++)
                {
                    //test collision with the world
                    bool bCollided = OctreeCollisionSystem.TestTargetWithEntities(oldPos, oldVel, ref pos, ref velocity, ref rotation, ref actions, ref contactMeshPart, player,
                                                                CollisionTypes.PlayerWithOctree, elapsedTime);


                    //stop at the first iteration without a collision
                    if (!bCollided)
                    {
                        //no collision in the first iteration and no fall attack: indicate no collision
                        if ((i == 0) && !ActionStateHelper.Test(actions, ActionStates.Slam))
                            contactMeshPart = -1;
                        // The loop ends on the first pass without contact, so the tick record
                        // below is written only for passes that did collide.
                        break;
                    }

                    //record last successful collision for lag compensation system
                    if ((CurrentGame.GameScreen.Server) != null)
                        CurrentGame.GameScreen.Server.Players[player.PlayerIndex].LastCollisionTick = ScreenManager.TotalTicks;
                }

                // Only the host resolves triggers, pickups and rule-set collisions.
                if (NetManager.Instance.IsHosting)
                {
                    for (byte i = 0; i < Level.Instance.TriggerPoints.Length; ++i)
                    {
                        // Tests the trigger's outer volume and fires it with the index of the
                        // player who entered it.
                        if ( BasicCollisionSystem.TestTargetWithSingleEntity(oldPos, oldVel, ref pos, ref velocity, ref rotation, ref actions,
                                                             player, Level.Instance.TriggerPoints[i], CollisionTypes.PlayerWithOUTERTriggerPoint, elapsedTime) == true)
                        {
                                Level.Instance.TriggerPoints[i].FireTrigger(player.PlayerIndex);
                        }
                    }

                    for(byte i = 0; i < Level.Instance.PowerUps.Length; ++i)
                    {
                        // Empty or inactive power-up slots are skipped.
                        if(Level.Instance.PowerUps[i] != null && Level.Instance.PowerUps[i].IsActive)
                        {
                            // A result of 1 from the sphere test counts as overlap.
                            if (FenmeNia.Collision.CollisionTests.SphereSphereCollisionTester.Singleton.ShapeCollisionTest(player.OuterCollisionSphere , Level.Instance.PowerUps[i].OuterCollisionSphere) == 1)
                            {
                                // Catching a power-up while it is moving also sends the player an
                                // achievement.
                                if(Level.Instance.PowerUps[i].IsMoving)
                                    CurrentGame.GameScreen.Server.SendAchievementToClient(player.PlayerIndex, EAchievements.ACH_CATCH_STAR);


                                // Pickup is passed the power-up's slot index in
                                // Level.Instance.PowerUps.
                                CurrentGame.GameScreen.RuleSet.PickUpPowerup(player.PlayerIndex, i);
                            }
                        }
                    }
                    // Rule-set collisions run only when a rule set exists.
                    if (CurrentGame.GameScreen.RuleSet != null)
                    {
                        CurrentGame.GameScreen.RuleSet.SpecialCollision(player);
                    }
                }

            }
        }


        /// <summary>
        /// pos, velocity, rotation and actions belong to players[playerID]; each contact with
        /// another player adjusts them in turn.
        /// </summary>
        public static void TestPlayerCollisions(Vector3 oldPos, Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, 
            ref ActionStates actions, PSCharacter[] players, int playerID, float elapsedTime)
        {
            //can't collide if inactive
            if (players[playerID].IsActive && !players[playerID].TestActionState(ActionStates.Dead))
            {
                //test against all players
                for (byte i = 0; i < players.Length; ++i)
                {
                    //player is not yerself
                    if (i != playerID)
                    {
                        //player hit other player directly
                        if (players[i].IsActive && !players[i].TestActionState(ActionStates.Dead))
                            BasicCollisionSystem.TestTargetWithSingleEntity(oldPos, oldVel, ref pos, ref velocity, ref rotation, ref actions,
                                                                        players[playerID], players[i], CollisionTypes.PlayerWithPlayer, elapsedTime);
                    }
                }
            }
        }
    }
}
