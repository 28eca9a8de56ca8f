using System;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Physics;
using FenmeNia.ScreenSystem;
using FenmeNia;
using FenmeNia.Graphics;
using MasterServerCommon;
using Lidgren.Network;
using Lidgren.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PlainSight
{

	/// <summary>
	/// This class takes care of the UI when rendering the game gathering all the UI elements
	/// </summary>
	public class UILayer
	{
		// DEBUG
		public string DebugText = "Not connected";

		#region Variables

		// positions and colours
		public Vector4 TitleTextColour { get; set; }
		private Vector4 m_namePosition3D;
		private Vector2 m_namePosition2D;
		private Vector2 m_statusBoxPosition;
		private Vector2 m_robotFillPosition;
		private Color m_nameColour;
		private Color m_nameBackColour;
		private float m_squaredDistanceFromPlayer;
		private Rectangle m_robotFillRect;

		public enum TextAlignment
		{
			Top,
			Middle,
			Bottom
		}

		// Textures
		private Texture2D m_crownTexture;
		private Texture2D m_targetStatic;
		private Texture2D m_targetDynamic;
		private Texture2D m_targetLocking;
		private Texture2D m_targetLocked;
		private Texture2D m_positionIndicator;
		private Texture2D m_statusBox;
		private Texture2D m_robotFill;

		private Texture2D[] m_powerUpIcons;

		// Targeting symbols
		private Vector4 m_transformedStaticTargetPos3D;
		private Vector4 m_transformedDynamicTargetPos3D;
		private Vector2 m_staticTargetPos2D;
		private Vector2 m_dynamicTargetPos2D;
		private Vector2 m_staticTargetCentre;
		private Vector2 m_dynamicTargetCentre;
		private Vector2 m_lockedTargetCentre;
		private float m_staticTargetRotation;
		private float m_dynamicTargetRotation;

		// title text for levels etc
		private string m_titleText;
		public TextAlignment TitleTextAlignment;

		//Bling stuff
		private BlingManager m_blingBling;
		public BlingManager Bling { get { return m_blingBling; } }

		#endregion

		public UILayer()
		{
			TitleTextAlignment = TextAlignment.Top;
			m_titleText = "";
			m_blingBling = new BlingManager();
		}

		#region Content / Setup
		/// <summary>
		/// Loads and initialises all textures
		/// </summary>
		/// <param name="content"></param>
		public void LoadTextures(ContentManager content)
		{
			// Power up icons
			m_powerUpIcons = new Texture2D[10];
			m_powerUpIcons[(int)PowerUpType.ConstantShield] = content.Load<Texture2D>("Textures/UI/powerups/icon_shield");
			m_powerUpIcons[(int)PowerUpType.PowerAttack] = content.Load<Texture2D>("Textures/UI/powerups/icon_flame");
			m_powerUpIcons[(int)PowerUpType.Stealth] = content.Load<Texture2D>("Textures/UI/powerups/icon_stealth");
			m_powerUpIcons[(int)PowerUpType.ChainDetonate] = content.Load<Texture2D>("Textures/UI/powerups/icon_chain");
			m_powerUpIcons[(int)PowerUpType.Vacuum] = content.Load<Texture2D>("Textures/UI/powerups/icon_vacuumbomb");
			m_powerUpIcons[(int)PowerUpType.VoidDome] = content.Load<Texture2D>("Textures/UI/powerups/icon_perkvoid");
			m_powerUpIcons[(int)PowerUpType.Big] = content.Load<Texture2D>("Textures/UI/powerups/icon_targetdecoy");
			m_powerUpIcons[(int)PowerUpType.DoubleExplosion] = content.Load<Texture2D>("Textures/UI/powerups/icon_bigbang");
			m_powerUpIcons[(int)PowerUpType.Unlock] = content.Load<Texture2D>("Textures/UI/powerups/icon_breaklock");

			// Targeting symbols
			m_targetStatic = content.Load<Texture2D>("Textures/target01");
			m_targetDynamic = content.Load<Texture2D>("Textures/target02");
			m_targetLocking = content.Load<Texture2D>("Textures/orange");
			m_targetLocked = content.Load<Texture2D>("Textures/target_locked");

			// Crown showing leader
			m_crownTexture = content.Load<Texture2D>("Textures/crown");

			// Off-screen position
			m_positionIndicator = content.Load<Texture2D>("Textures/UI/InGameHUD/Arrow");

			// Status box
			m_statusBox = content.Load<Texture2D>("Textures/UI/InGameHUD/status_box");

			// Gauge for status
			m_robotFill = content.Load<Texture2D>("Textures/UI/InGameHUD/robot_fill");
			m_robotFillRect = new Rectangle(0, 0, m_robotFill.Width, m_robotFill.Height);
			// Initial source height is one fifteenth of the texture; DrawStatusBox recomputes it
			// every frame from the score.
			m_robotFillRect.Height = (int)(m_robotFill.Height * 0.066666666f);
			
			// Data adjustment
			m_staticTargetCentre = new Vector2(m_targetStatic.Width / 2, m_targetStatic.Height / 2);
			m_dynamicTargetCentre = new Vector2(m_targetDynamic.Width / 2, m_targetDynamic.Height / 2);
			m_lockedTargetCentre = new Vector2(m_targetLocked.Width / 2, m_targetLocked.Height / 2);
			m_staticTargetRotation = 0.0f;
			m_dynamicTargetRotation = 0.0f;
			m_staticTargetPos2D = new Vector2();
			m_dynamicTargetPos2D = new Vector2();

			m_blingBling.SetupWidgets(content);

			SetPositions();
			PSPersistentPerkSystem.SetupTextures(content);
		}

		/// <summary>
		/// Depends on screen size, so it runs again when the screen changes; it does nothing to the
		/// box until LoadTextures has loaded m_statusBox.
		/// </summary>
		public void SetPositions()
		{
			// Status box
			if(m_statusBox != null)
			{
				// The status box is right aligned with a 2 pixel margin; the fill is drawn 2
				// pixels in from the box's left edge.
				m_statusBoxPosition = new Vector2(ScreenManager.ScreenWidth - m_statusBox.Width - 2, 0);
				m_robotFillPosition = m_statusBoxPosition;
				m_robotFillPosition.X += 2;
			}

			m_blingBling.SetupStockBehaviours();
			PSPersistentPerkSystem.SetPositions(m_statusBoxPosition);
		}

		public Vector2 SetStatusBoxSize(int lineCount, int maxStringWidth)
		{
			return Vector2.Zero;
		}

		/// <summary>
		/// Unloads and destroys necessary textures
		/// </summary>
		public void UnloadTextures()
		{
			m_powerUpIcons[(int)PowerUpType.ConstantShield].Dispose();
			m_powerUpIcons[(int)PowerUpType.PowerAttack].Dispose();
			m_powerUpIcons[(int)PowerUpType.Stealth].Dispose();
			m_powerUpIcons[(int)PowerUpType.ChainDetonate].Dispose();
			m_powerUpIcons[(int)PowerUpType.Vacuum].Dispose();
			m_powerUpIcons[(int)PowerUpType.VoidDome].Dispose();
			m_powerUpIcons[(int)PowerUpType.Big].Dispose();
			m_powerUpIcons[(int)PowerUpType.DoubleExplosion].Dispose();
			m_powerUpIcons[(int)PowerUpType.Unlock].Dispose();
			m_targetStatic.Dispose();
			m_targetDynamic.Dispose();
			m_targetLocking.Dispose();
			m_targetLocked.Dispose();
			m_crownTexture.Dispose();
			m_positionIndicator.Dispose();
			m_statusBox.Dispose();
		}

		#endregion

		#region Update / Draw

		/// <summary>
		/// Updates all UI elements, we call this manually to allow the UI Layer to update before and after
		/// the render call. We need stuff to update before OnRender is fired! :'(
		/// </summary>
		public void Update()
		{
			m_blingBling.Update();
			// Persistent perks are only updated for a living local player; Draw applies the same
			// check before drawing them.
			if (!GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].CurrentState.IsActive(ActionStates.Dead))
			{
				GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].m_persistentPerksSys.Update();
			}

		}

		/// <summary>
		/// Draws all UI elements in game.
		/// </summary>
		public void Draw()
		{
			// Draw any relevant info about the opponents.
			if (Global.devData.displayUI.active)
			{
				// While dead, opponent info, reticules and rule set UI are hidden, but the timer,
				// chat and effects still draw.
				if (!GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].CurrentState.IsActive(ActionStates.Dead))
				{
					DrawOpponentInfo();

					// Draw the targeting symbols-
					// NB: Only works for player 1 since the 3D to 2D positions
					// need to be translated through the local camera.
					DrawTargetingSymbols();

					// Draw what the player is currently carrying.
					DrawHeldPowerUp();

					// Draw the current ruleset UI
					GameplayScreen.Instance.RuleSet.DrawUI();

					GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].m_persistentPerksSys.Draw2D();
				}

				DrawRoundTime();

				// Rig chat render
				GameplayScreen.Instance.Chat.Draw();

				m_blingBling.Draw();
			}
		}

		/// <summary>
		/// Draws info about the opponents, including nametags and powerup (shield, disperse etc) flags
		/// </summary>
		private void DrawOpponentInfo()
		{
			for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
			{
				if (i != GameplayScreen.Instance.LocalPlayerIndex
					&& GameplayScreen.Instance.Characters[i].IsActive
					&& !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead)
					&& GameplayScreen.Instance.Characters[i].CurrentState.ActivePowerUp != PowerUpType.Stealth)
				{
					// The tag anchor sits three scaled units along the character's up vector, so
					// it stays above the head whatever the character's orientation or size.
					m_namePosition3D.X = GameplayScreen.Instance.Characters[i].actualState.Position.X
						+ GameplayScreen.Instance.Characters[i].actualState.Up.X * 3.0f * GameplayScreen.Instance.Characters[i].Scale;
					m_namePosition3D.Y = GameplayScreen.Instance.Characters[i].actualState.Position.Y
						+ GameplayScreen.Instance.Characters[i].actualState.Up.Y * 3.0f * GameplayScreen.Instance.Characters[i].Scale;
					m_namePosition3D.Z = GameplayScreen.Instance.Characters[i].actualState.Position.Z
						+ GameplayScreen.Instance.Characters[i].actualState.Up.Z * 3.0f * GameplayScreen.Instance.Characters[i].Scale;

					m_namePosition3D.W = 1.0f;
					m_namePosition3D = Vector4.Transform(m_namePosition3D, GameplayScreen.Instance.Camera.ViewProjection);
					// Perspective divide: after this X and Y are normalised device coordinates in
					// -1..1, which DrawCharacterName maps to pixels; it must run before the
					// frustum test branches so both paths see the same projected point.
					m_namePosition3D /= m_namePosition3D.W;

					// Anything touching the frustum, even partly, counts as on screen and gets a
					// name tag; only fully disjoint characters get an edge arrow.
					if (GameplayScreen.Instance.Camera.CollisionFrustum.Contains(GameplayScreen.Instance.Characters[i].OuterCollisionSphere)
						!= Microsoft.Xna.Framework.ContainmentType.Disjoint)
					{
						DrawCharacterName(GameplayScreen.Instance.Characters[i]);
					}
					else
					{
						DrawOffscreenPosition(GameplayScreen.Instance.Characters[i]);
					}
				}
			}
		}

		/// <summary>
		/// Draw the opponent's name over their head, if they're close enough to the player.
		/// </summary>
		/// <param name="character"></param>
		private void DrawCharacterName(PSCharacter character)
		{
			Vector2 nameSize = ScreenManager.TextFont.MeasureString(character.Name);
			// Maps NDC X from -1..1 to 0..ScreenWidth and centres the text, e.g. NDC 0 on a 1280
			// wide screen with a 100 pixel name gives (0 + 1280 - 100) / 2 = 590.
			m_namePosition2D.X = (m_namePosition3D.X * ScreenManager.ScreenWidth) + ScreenManager.ScreenWidth - nameSize.X;
			m_namePosition2D.X /= 2.0f;
			// Flooring snaps the tag to whole pixels so the outlined text does not shimmer as the
			// target moves.
			m_namePosition2D.X = (float)Math.Floor(m_namePosition2D.X);
			// NDC Y grows upward while screen Y grows downward, hence the subtraction; the name
			// height is taken off so the text sits above the projected head point.
			m_namePosition2D.Y = (ScreenManager.ScreenHeight - (m_namePosition3D.Y * ScreenManager.ScreenHeight)) / 2.0f - nameSize.Y;
			m_namePosition2D.Y = (float)Math.Floor(m_namePosition2D.Y);

			if (!GameplayScreen.Instance.Camera.Spectating)
			{
				m_squaredDistanceFromPlayer = (GameplayScreen.Instance.LocalPlayer.actualState.Position - character.actualState.Position).LengthSquared();
			}
			else
			{
				m_squaredDistanceFromPlayer = (character.actualState.Position - GameplayScreen.Instance.Camera.actualState.Position).LengthSquared();
			}
			// Alpha fades linearly from 1 at the player's position to 0 at a squared distance of
			// 11449, so names vanish beyond about 107 units; at squared distance 5724.5 the tag is
			// drawn at half opacity.
			float alpha = MathHelper.Clamp(11449.001f - m_squaredDistanceFromPlayer, 0.0f, 11449.001f) / 11449.001f;

			if (alpha > 0.0f)
			{
				m_nameBackColour = new Color(new Vector4(0.0f, 0.0f, 0.0f, alpha));
				m_nameColour = new Color(GameplayScreen.Instance.RuleSet.Teams[character.TeamID].TeamColour);
				m_nameColour.A = (byte)(alpha * 255);
				ScreenManager.DrawOutlinedString(ScreenManager.TextFont, character.Name, m_namePosition2D, m_nameColour, m_nameBackColour);

				// Display crown above round leader's nametag.
				if (GameplayScreen.Instance.RuleSet.IsRoundLeader(character.PlayerIndex, character.TeamID))
				{
					ScreenManager.SpriteBatch.Draw(m_crownTexture,
						new Rectangle(
							(int)(m_namePosition2D.X + (nameSize.X - m_crownTexture.Width) / 2.0f),
							(int)m_namePosition2D.Y - m_crownTexture.Height,
							m_crownTexture.Width,
							m_crownTexture.Height),
						Color.Gold);
				}
			}
		}

		private void DrawOffscreenPosition(PSCharacter targetCharacter)
		{
			Vector3 enemyDirection = Global.SafeNormalise(targetCharacter.actualState.Position - GameplayScreen.Instance.Camera.actualState.Position);

			// Dot values between -1.0f and 1.0f
			float upDot = Vector3.Dot(enemyDirection, -GameplayScreen.Instance.Camera.actualState.Up);
			float rightDot = Vector3.Dot(enemyDirection, GameplayScreen.Instance.Camera.actualState.Right);

			float blipRotation = 0.0f;
			// Work out canvas Y
			if (upDot < -0.5f)
			{
				// The target is above
				m_namePosition2D.Y = 0;
			}
			else if (upDot > 0.5f)
			{
				// The target is below
				m_namePosition2D.Y = ScreenManager.ScreenHeight;
				blipRotation = MathHelper.Pi;
			}
			else
			{
				// The target is off diagonal
				m_namePosition2D.Y = ((upDot + 1.0f) * 0.5f) * ScreenManager.ScreenHeight;
			}

			// Work out canvas X
			if (rightDot > 0.5f)
			{
				// The target is right
				m_namePosition2D.X = ScreenManager.ScreenWidth;
				blipRotation = MathHelper.PiOver2;
			}
			else if (rightDot < -0.5f)
			{
				// The target is left
				m_namePosition2D.X = 0;
				blipRotation = 3.0f * MathHelper.PiOver2;
			}
			else
			{
				// The target is off diagonal
				m_namePosition2D.X = ((rightDot + 1.0f) * 0.5f) * ScreenManager.ScreenWidth;
			}

			// If the enemy is behind the camera's position...
			if (!GameplayScreen.Instance.Camera.CollisionFrustum.IsPointInFront(targetCharacter.actualState.Position))
			{
				float halfX = ScreenManager.ScreenWidth / 2.0f;
				float halfY = ScreenManager.ScreenHeight / 2.0f;
				// Deltas are in -1..1 relative to the screen centre; the larger magnitude decides
				// whether the X or Y edge wins.
				float deltaX = (m_namePosition2D.X - halfX) / halfX;
				float deltaY = (m_namePosition2D.Y - halfY) / halfY;

				// Flip the X or Y depending on which delta is larger.
				if (Math.Abs(deltaX) > Math.Abs(deltaY))
				{
					if (m_namePosition2D.X > halfX)
					{
						m_namePosition2D.X = ScreenManager.ScreenWidth;
						blipRotation = MathHelper.PiOver2;
					}
					else
					{
						m_namePosition2D.X = 0;
						blipRotation = 3.0f * MathHelper.PiOver2;
					}
				}
				else
				{
					if (m_namePosition2D.Y > halfY)
					{
						m_namePosition2D.Y = ScreenManager.ScreenHeight;
						blipRotation = MathHelper.Pi;
					}
					else
					{
						m_namePosition2D.Y = 0;
					}
				}
			}

			// Now work out if we need to not draw the blip anymore.
			m_squaredDistanceFromPlayer = enemyDirection.LengthSquared();
			// enemyDirection has been passed through Global.SafeNormalise, so its squared length
			// is at most about 1 and alpha stays near 1 for every off-screen blip rather than
			// fading with distance.
			float alpha = MathHelper.Clamp(45796.004f - m_squaredDistanceFromPlayer, 0.0f, 45796.004f) / 45796.004f;

			m_nameColour = new Color(targetCharacter.Colour);
			m_nameColour.A = (byte)(alpha * 255);
			// The origin is Vector2.Zero, so the arrow turns about its top-left corner, not its
			// centre; scale follows the target's size divided by 6.
			ScreenManager.SpriteBatch.Draw(m_positionIndicator, m_namePosition2D, null, m_nameColour, blipRotation, Vector2.Zero, targetCharacter.Scale / 6.0f, SpriteEffects.None, 0.0f);
		}

		/// <summary>
		/// Draws the two circles that indicate the player's target. The outer dotted circle
		/// indicates the charge time remaining before the player can break a target's lock,
		/// whilst the inner solid circle indicates the target that the player will lock onto next.
		/// </summary>
		public void DrawTargetingSymbols()
		{
		    PSCharacterState state = GameplayScreen.Instance.LocalPlayer.CurrentState;

			// Don't draw while the player is respawning.
			if ((state.Actions & ActionStates.Dead) != 0)
				return;

			// Find the current target.
			// Normally the locked target is preferred, but if the player has no lock, then favour the
			// potential target or the old potential target if it exists.
			byte targetID = 255;
			// 255 stands for no target throughout; the order of preference is lock, then potential
			// target, then old potential target.
			if (state.LockTarget != 255)
				targetID = state.LockTarget;
			else if (GameplayScreen.Instance.Local.PotentialTargetID != 255)
				targetID = GameplayScreen.Instance.Local.PotentialTargetID;
			else
				targetID = GameplayScreen.Instance.Local.OldPotentialTargetID;

		    // The null check comes after state has already been dereferenced above, so it only
		    // guards the target test here.
		    if (state != null && targetID != 255)
			{
				// If the target is not in front, don't draw anything.
				Vector3 targetPosition = GameplayScreen.Instance.Characters[targetID].OuterCollisionSphere.actualState.Position;
				if (!GameplayScreen.Instance.Camera.CollisionFrustum.IsPointInFront(targetPosition))
					return;

				// Otherwise work out where the target is in 3D, but compute the characters direction so
				// that the circle appears closer to them.
				Vector3 playerPosition = GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].CollisionShapes[0].actualState.Position;
				Vector3 direction = targetPosition - playerPosition;

				// Work out how much of the charge time has expired.
				float timeUntilCharged = state.TicksToCharge(GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].ReducedScale);
				
				// Then convert from 3D to 2D.
				float halfScreenWidth = ScreenManager.ScreenWidth / 2.0f;
				float halfScreenHeight = ScreenManager.ScreenHeight / 2.0f;

				// Static/inner circle.
				m_transformedStaticTargetPos3D = new Vector4(targetPosition, 1.0f);
				m_transformedStaticTargetPos3D = Vector4.Transform(m_transformedStaticTargetPos3D, GameplayScreen.Instance.Camera.ViewProjection);
				// Same NDC to pixel mapping as the name tags, done in one step with the divide by
				// W inlined.
				m_staticTargetPos2D.X = (m_transformedStaticTargetPos3D.X / m_transformedStaticTargetPos3D.W) * halfScreenWidth + halfScreenWidth;
				m_staticTargetPos2D.Y = halfScreenHeight - ((m_transformedStaticTargetPos3D.Y / m_transformedStaticTargetPos3D.W) * halfScreenHeight);
				
				// If the character is locked and still charging, or has the power attack, draw the charge reticule.
				if ((state.LockTarget != 255 && timeUntilCharged > 0.0f) || state.ActivePowerUp == PowerUpType.PowerAttack)
				{
					// If the lock can be broken, then draw the barrier breaking reticule.
					if (!GameplayScreen.Instance.Local.IsTargetObstructed && (CurrentGame.GameScreen.Local.m_redLockon == true || (state.ActivePowerUp == PowerUpType.PowerAttack)))
					{
						// The rotation keeps its value across frames so the locked reticule spins;
						// it is reset to zero at line 508 whenever the plain static circle is
						// drawn.
						m_dynamicTargetRotation -= 0.03f;
						ScreenManager.SpriteBatch.Draw(m_targetLocked, m_staticTargetPos2D, null, Color.White, m_dynamicTargetRotation, m_lockedTargetCentre, 1.0f, SpriteEffects.None, 0.0f);
						return;
					}

					// Length to locked target.
					float lengthToTarget = direction.Length();

					// The outer circle is only drawn until the player has cleared their lock
					float distanceInMetres = 100.0f * (timeUntilCharged * (1.0f / 60.0f));

					const float k_maxShieldSnapDistance = 30.0f;

					float snapDistanceInMetres = distanceInMetres * k_maxShieldSnapDistance;
					// Clamping keeps the outer circle from being placed past the target, so it
					// converges onto the target as the charge runs out.
					if (snapDistanceInMetres > lengthToTarget)
						snapDistanceInMetres = lengthToTarget;

					direction = Global.SafeNormalise(direction);

					Vector3 snapTargetPosition = playerPosition + direction * snapDistanceInMetres;
					m_transformedDynamicTargetPos3D = new Vector4(snapTargetPosition, 1.0f);
					m_transformedDynamicTargetPos3D = Vector4.Transform(m_transformedDynamicTargetPos3D, GameplayScreen.Instance.Camera.ViewProjection);
					m_dynamicTargetPos2D.X = (m_transformedDynamicTargetPos3D.X / m_transformedDynamicTargetPos3D.W) * halfScreenWidth + halfScreenWidth;
					m_dynamicTargetPos2D.Y = halfScreenHeight - ((m_transformedDynamicTargetPos3D.Y / m_transformedDynamicTargetPos3D.W) * halfScreenHeight);

					// Render the outer dynamic circle.
					ScreenManager.SpriteBatch.Draw(m_targetDynamic, m_dynamicTargetPos2D, null, Color.White, 0.0f, m_dynamicTargetCentre, 1.0f, SpriteEffects.None, 0.0f);

					// Then render the static circle overlay.
					ScreenManager.SpriteBatch.Draw(m_targetLocking, m_staticTargetPos2D, null, Color.White, 0.0f, m_staticTargetCentre, 1.0f, SpriteEffects.None, 0.0f);
					return;
				}

				// Draw the static circle.
				m_dynamicTargetRotation = 0.0f;
				// Spins the idle reticule by 0.015 radians per call, so the rate depends on how
				// often Draw runs.
				m_staticTargetRotation += 0.015f;
				ScreenManager.SpriteBatch.Draw(m_targetStatic, m_staticTargetPos2D, null, Color.White, m_staticTargetRotation, m_staticTargetCentre, 1.0f, SpriteEffects.None, 0.0f);
			}
		}

		private void DrawHeldPowerUp()
		{
		}


		/// <summary>
		/// Draws the current timer
		/// </summary>
		private void DrawRoundTime()
		{ 
			// Get current time in fixed format
			float screenCentre = ScreenManager.ScreenWidth * 0.5f;
			float screenTop = ScreenManager.ScreenHeight;

			Vector2 titlePos = new Vector2(0.0f, 0.0f);

			switch ((RuleSetTypes)NetManager.Instance.GameInfo.RuleSetType)
			{
				case RuleSetTypes.Deathmatch:
				case RuleSetTypes.TeamDeathmatch:
				case RuleSetTypes.RedVersusBlues:
				case RuleSetTypes.CTF:
					switch (GameplayScreen.Instance.CurrentRoundStatus)
					{
						case GameRoundStatus.Other:
							break;
						case GameRoundStatus.WaitingForPlayers:
							m_titleText = Global.m_UIText["WaitingForPlayerToJoin"];
							break;
						case GameRoundStatus.InProgress:
							// Remaining time in seconds; minutes truncates toward zero, so once
							// time runs out the clamp only affects seconds and a negative minute
							// count can still show.
							double remainingTime = GameplayScreen.Instance.CurrentRoundStarted + GameplayScreen.Instance.CurrentRoundLength - PSTime.Now;

							int minutes = (int)(remainingTime / 60.0);
							int seconds = (int)(remainingTime - (minutes * 60));
							if (seconds < 0)
								seconds = 0;
							// Seconds are zero padded, e.g. 125 seconds shows as 2:05.
							m_titleText = string.Format("{0}:{1}", minutes, seconds.ToString("00"));
							break;
						case GameRoundStatus.GameOver:
							m_titleText = Global.m_UIText["GameOver"];
							break;
						default:
							m_titleText = "???";
							break;
					}
					break;
				case RuleSetTypes.Horse:
					// The Horse rule set shows no timer; the title is blank except while waiting
					// for players.
					if (GameplayScreen.Instance.CurrentRoundStatus == GameRoundStatus.WaitingForPlayers)
						m_titleText = Global.m_UIText["WaitingForPlayerToJoin"];
					else
						m_titleText = "";
					break;
			}
			// Any status other than Other forces top alignment; only with Other does the
			// caller-set TitleTextAlignment and TitleTextColour take effect, and then the text is
			// drawn in a message box.
			if (GameplayScreen.Instance.CurrentRoundStatus != GameRoundStatus.Other)
			TitleTextAlignment = TextAlignment.Top;
			switch (TitleTextAlignment)
			{
				case TextAlignment.Top:
					titlePos = new Vector2(screenCentre - ScreenManager.TitleFont.MeasureString(m_titleText).X / 2.0f, screenTop * 0.02f);
					break;
				case TextAlignment.Middle:
					titlePos = new Vector2(screenCentre - ScreenManager.TitleFont.MeasureString(m_titleText).X / 2.0f, screenTop * 0.35f);
					break;
				case TextAlignment.Bottom:
					titlePos = new Vector2(screenCentre - ScreenManager.TitleFont.MeasureString(m_titleText).X / 2.0f, screenTop * 0.7f);
					break;
				default:
					break;
			}
            
            if (GameplayScreen.Instance.CurrentRoundStatus != GameRoundStatus.Other)
			    ScreenManager.DrawOutlinedString(ScreenManager.TitleFont, m_titleText, titlePos, Color.White, Color.Black);
			else
            {
                // The box is padded 10 pixels on each side horizontally and extends 8 above the
                // text, with its alpha taken from TitleTextColour.W.
                ScreenManager.DrawMessageBox(new Rectangle((int)titlePos.X - 10, (int)titlePos.Y - 8,
                    (int)ScreenManager.TitleFont.MeasureString(m_titleText).X + 20, (int)ScreenManager.TitleFont.MeasureString(m_titleText).Y + 10),
                    TitleTextColour.W);

				Color outlineColor = new Color(0.0f, 0.0f, 0.0f, TitleTextColour.W);

				Color fontColor = new Color(TitleTextColour.X, TitleTextColour.Y, TitleTextColour.Z, TitleTextColour.W);

				ScreenManager.DrawOutlinedString(ScreenManager.TitleFont, m_titleText, titlePos, fontColor, outlineColor);
            }
		}

		public void DrawStatusBox()
		{
			ScreenManager.SpriteBatch.Draw(m_statusBox, m_statusBoxPosition, null, Color.White, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0f);

			float fraction = PSScoring.GetFractionOfMaxScore(GameplayScreen.Instance.Characters[CurrentGame.GameScreen.LocalPlayerIndex].LastUnbankedScore);

			// The gauge fills the bottom 70% of the texture from below; a fraction of 0.5 gives a
			// source rectangle starting at 35% height and 35% tall.
			m_robotFillRect.Y = (int)(m_robotFill.Height * (0.7f - 0.7f * fraction));
			m_robotFillRect.Height = (int)(m_robotFill.Height * 0.7f * fraction);
			// Moving the draw position down by the same offset as the source rectangle keeps the
			// fill anchored to the bottom of the box.
			m_robotFillPosition.Y = m_statusBoxPosition.Y + m_robotFillRect.Y;
			ScreenManager.SpriteBatch.Draw(m_robotFill, m_robotFillPosition, m_robotFillRect, new Color(GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].Colour), 0f, Vector2.Zero, 1f, SpriteEffects.None, 0f);

			ScreenManager.DrawShadowedString(ScreenManager.HudSmallFont, GameplayScreen.Instance.Characters[CurrentGame.GameScreen.LocalPlayerIndex].CurrentState.UnbankedScore.ToString(), new Vector2(m_statusBoxPosition.X + 75, m_statusBoxPosition.Y + 179), Color.White, Color.Black);
			ScreenManager.DrawShadowedString(ScreenManager.HudSmallFont, GameplayScreen.Instance.Characters[CurrentGame.GameScreen.LocalPlayerIndex].CurrentState.BankedScore.ToString(), new Vector2(m_statusBoxPosition.X + 75, m_statusBoxPosition.Y + 201), Color.White, Color.Black);

			ScreenManager.DrawShadowedString(ScreenManager.HudSmallFont, GameplayScreen.Instance.Ranking.LocalRank.ToString(), new Vector2(m_statusBoxPosition.X + 75, m_statusBoxPosition.Y + 224), Color.White, Color.Black);

			if (GameplayScreen.Instance.LocalPlayer.m_perkSystem.HasPerk("MegaPerkEvasive") && GameplayScreen.Instance.LocalPlayer.m_activeMegaPerkEvasive == false)
			{
				ScreenManager.DrawShadowedString(ScreenManager.HudSmallFont, "Jammer Available", new Vector2(m_statusBoxPosition.X, m_statusBoxPosition.Y + 224 + ScreenManager.HudSmallFont.LineSpacing), Color.Gold, Color.Black);
			}
		}

		public void UpdateDebugText(PSCharacterState state)
		{
			DebugText = state.Actions.ToString() + (state.LockTarget == 255 ? "" : " Locked: " + state.LockTarget) + " Score: " + state.UnbankedScore + " (" + state.BankedScore + ") " + " AcDur: " + state.ActionDurationTicks;
		}

		#endregion
	}


}
