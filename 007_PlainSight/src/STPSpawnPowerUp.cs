/*
 * Sets up a tutorial step that respawns the first power-up at a fixed spawn point with a sideways
 * push, then plays a spawn cue if sound effects are enabled.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using FenmeNia;
using FenmeNia.Physics;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
	public class STPSpawnPowerUp : STPrimer
	{		
		public STPSpawnPowerUp(TutorialRuleset tutorial, string pending)
			: base(tutorial, pending)
		{
		}
		
		protected override void Setup()
		{
			base.Setup();
			
			Vector3 spawnPosition = Level.Instance.SpawnPoints[5].World.Translation;
			Vector3 up = PhysicsController.GetGravityDirection(spawnPosition, Global.SafeNormalise(-spawnPosition), Level.Instance.GravityShapes);
			// The push is set at right angles to the gravity-based vector at the spawn point, then
			// scaled by 10.
			Vector3 impulse = Global.CalculatePerpendicularVector(up) * 10f;
			
			Level.Instance.PowerUps[0].Reset(spawnPosition, impulse, 1.0f, true);

            // The cue plays only when the sound-effects flag is set.
            if (Global.devData.soundEffects.active)
            {
                ScreenManager.soundBank.PlayCue("Powerup Spawn");
            }
		}
	}
}
