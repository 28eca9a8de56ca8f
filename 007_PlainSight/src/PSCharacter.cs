/*
 * Drives one player character in an arena game: it receives authoritative state snapshots, turns
 * them into animation, particles, lights and 3D sound, and draws the result. SetCurrentState keeps
 * the previous snapshot in wasState and CurrentState is overwritten with the new one; differences
 * between the two fire one-off events such as respawn, detonation, attack start, jump and slam.
 * Every frame, SetActualState copies the smoothed transform and then, on non-dedicated instances,
 * selects an animation, positions bone attachments and updates trails, the jammer timer, the
 * explosion and looping sounds. Perk choices go through SetPerkVariable into fields that the
 * public getters return unless perks are switched off. A character is built either by the
 * model-based constructor or by LoadFromFile, then needs InitialiseToLevel before its particle,
 * light and attachment code can run; Unload releases everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using FenmeNia;
using AdvancedModelSystem;
using FenmeNia.Entities;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.Cameras;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;
using FenmeNia.Physics;
using FenmeNia.Graphics.Particles;
using FenmeNia.Entities.Lighting;
using FenmeNia.Collision;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace PlainSight
{
    /// <summary>
    /// Game character built on the engine Character. CurrentState is the latest snapshot and
    /// wasState the one before it, so transitions are found by comparing the two. actualState is
    /// the smoothed transform used for drawing and simulationState is the one used for collision.
    /// </summary>
    public class PSCharacter : FenmeNia.Entities.GameEntities.Character
    {
        //powerup jammer bool
        public bool IsBeingJammed()
        {
            // Set by Jam and cleared by EndJammer, which runs on timeout in UpdateJammer and also
            // from Die and Unload.
            return m_beingJammed;
        }

        /// <summary>
        /// Jams every other character whose smoothed position lies inside a radius that grows with
        /// this character's unbanked score, and shakes the user's own camera if the user is local.
        /// It is reached from SetCurrentState when the evasive mega perk fires, and only on
        /// non-dedicated instances.
        /// </summary>
        public void StartJammer()
        {
            //find the radius of the jammer
            float jammerRad = 120.0f * PSScoring.GetScale(CurrentState.UnbankedScore);
            // The radius is squared so it can be compared with LengthSquared below without a
            // square root. For example, a score scale of 2 gives a radius of 240 and a threshold
            // of 57600.
            jammerRad = jammerRad * jammerRad;
            //for each character
            for (int i = GameplayScreen.Instance.Characters.Length - 1; i >= 0; i--)
            {
                // A character is never caught by its own jammer; it only gets a stronger camera
                // shake than its victims, 7.5 against 5.
                if (PlayerIndex == i)
                {
                    //shake the jammer user's screen
                    if (IsLocal)
                    {
                        GameplayScreen.Instance.Camera.ShakeCamera(7.5f);
                    }
                }
                else
                {
                    // Measures from the other character's smoothed actualState position to this
                    // character's authoritative CurrentState position.
                    Vector3 diff = GameplayScreen.Instance.Characters[i].actualState.Position - CurrentState.Position;
                    //jam the players who need to be jammed
                    if (diff.LengthSquared() < jammerRad)
                    {
                        // Jam runs on the victim's object, so the victim's own IsLocal decides
                        // whether input remapping and shake happen on this machine.
                        GameplayScreen.Instance.Characters[i].Jam();
                    }
                }
            }
        }

        /// <summary>
        /// Starts or restarts the full jam on this character. Hitting a character that is already
        /// jammed resets its timer to the full duration rather than adding time. Input is swapped
        /// to the jammed layout and the camera shakes only on the machine where this character is
        /// local.
        /// </summary>
        public void Jam()
        {
            m_beingJammed = true;
            // m_jamTime is 10 seconds; UpdateJammer subtracts elapsed seconds from this each
            // frame.
            m_jamTimeLeft = m_jamTime;
            if (IsLocal)
            {
                Global.config.SetJammedInput();
                GameplayScreen.Instance.Camera.ShakeCamera(5.0f);
            }
        }

        /// <summary>
        /// Puts input back to normal on the local machine and clears the flag. Die and Unload call
        /// it whether or not a jam is running, in which case it just sets normal input again for
        /// the local player.
        /// </summary>
        private void EndJammer()
        {
            if (IsLocal)
            {
                Global.config.SetNormalInput();
            }
            m_beingJammed = false;
        }

        /// <summary>
        /// Counts the jam down in seconds and ends it at zero or below. SetActualState calls this
        /// only on non-dedicated instances and returns before it while the character is dead, so
        /// the timer pauses during death; Die has already ended the jam by then.
        /// </summary>
        private void UpdateJammer(float elapsedTime)
        {
            if (m_beingJammed)
            {
                m_jamTimeLeft -= elapsedTime;
                if (m_jamTimeLeft <= 0)
                {
                    EndJammer();
                }
            }
        }

        //lets be able to get saving values that have been overrided by perks in shop deactivate
        //powerHaver
        //power duration
        public int ShieldDurationTicks
        {
            get
            {
               
                // Every perk-backed getter follows this rule: while the perk system has
                // DeactivatePerks set, the PSConstants default is returned and the perk field is
                // ignored but kept, so the perk value comes back as soon as the flag clears.
                if (m_perkSystem.DeactivatePerks)
                    return PSConstants.ShieldDurationTicks;
                return m_ShieldDurationTicks;
            }
        }

        //shield recharge
        public int ShieldRechargeRateTicks
        {
            get {
                
                // The default recharge rate is 1; the ShieldRecharge perks raise it to 2, 4 or 8.
                if (m_perkSystem.DeactivatePerks)
                    return 1;
                return m_ShieldRechargeRateTicks; 
            }
        }

        //detonator
        //charge up time
        public int MaxChargeTicks
        {
            get {
                // Ticks and seconds are kept as two fields; SetPerkVariable writes both together
                // so the seconds value stays equal to ticks divided by 60.
                if (m_perkSystem.DeactivatePerks)
                    return PSConstants.MaxChargeTicks;
                return m_MaxChargeTicks; 
            }
        }

        public float MaxChargeTime
        {
            get {
                if (m_perkSystem.DeactivatePerks)
                    return PSConstants.MaxChargeTime;
                return m_MaxChargeTime;
            }
        }

        //run
        public float MovementAcceleration
        {
            //movement speed(normal 70)
            get
            {
                // 70 is also the field's starting value and the divisor that SetPerkVariable uses
                // for the run animation modifier.
                if (m_perkSystem.DeactivatePerks)
                    return 70f;
                return m_MovementAcceleration;
            }
        }
        
        //repel length (normal 78 -> 1.3 seconds)
        public byte RepelMaxTicks {
            
            get
            {
                // Fewer ticks means a shorter repel; the Recovery perks set 60, 40 or 20, and
                // SelectAnimation speeds up the repelled clip to match.
                if (m_perkSystem.DeactivatePerks)
                    return PSConstants.RepelMaxTicks;
                return m_RepelMaxTicks; 
            }
        }

        public float DashVelocity {
            get
            {
                // The Dash perks set 90, 100 or 120.
                if (m_perkSystem.DeactivatePerks)
                    return PSConstants.DashVelocity;
                return m_DashVelocity; 
            }
        }

        //prebreaker
        //charge up time
        public byte DetonateChargeTicks {
            get
            {
                // Fewer ticks means a faster detonation charge; the DetonateSpeed perks set 40, 20
                // or 5.
                if (m_perkSystem.DeactivatePerks)
                    return PSConstants.DetonateChargeTicks;
                return m_DetonateChargeTicks; 
            }
        }

        public bool IsDead
        {
            // True from CommonSetup onwards, because the new state starts flagged Dead, until a
            // snapshot without Dead arrives through SetCurrentState.
            get { return CurrentState.IsActive(ActionStates.Dead); }
        }

        public Matrix GetAbsoluteBoneTransform(string boneName)
        {
            // Takes the bone's transform in the current animation pose and multiplies it by
            // currentWorld to give a world-space matrix; the pose is only current after
            // SetActualState has run the animation update for the frame.
            return animationPlayer.GetAbsoluteTransform(animationPlayer.BonePoses[boneName].Index) * currentWorld;
        }

        public bool IsLocal
        {
            get
            {
                // Compares against the single local player index of the game screen, so on a given
                // instance at most the one matching character counts as local.
                return (PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex);
            }
        }

        //functions
        public PSCharacter() { }

        /// <summary>
        /// Builds a character from the shared model: it runs CommonSetup, then, when a sound bank
        /// exists, creates the 3D emitter and loop cues and starts the fall animation. It then
        /// attaches the beam models and the repulsion shape to bones and builds the collision
        /// shapes from the model.
        /// </summary>
        public PSCharacter(byte myID, ref AdvancedModel model, List<AdvancedModel> beams, AdvancedModel repulsionShape)
            : base(myID, ref model)
        {
            // CommonSetup has to run first because it creates animationManager and
            // animationPlayer, which the fall animation and the bone attachments below depend on.
            CommonSetup();
            //take care of airborne animation stuff
            if (ScreenManager.soundBank != null)
            {
                emitter = new AudioEmitter();
                //3D sound effects
                fallLoop = ScreenManager.soundBank.GetCue("flight_loop");
                chargeLoop = ScreenManager.soundBank.GetCue("Charge_Loop_small");
                //3D sound effect loops for powerups
                shieldLoop = ScreenManager.soundBank.GetCue("pup_shield_active");
                flameLoop = ScreenManager.soundBank.GetCue("pup_flame_active");
                stealthLoop = ScreenManager.soundBank.GetCue("pup_stealth_active");
                chainLoop = ScreenManager.soundBank.GetCue("pup_generic_active");

                if (animationManager != null)
                {
                    // Entry 12 of the jump tables is the one SelectAnimation also uses for the
                    // Fall state, so a new character starts in its falling pose.
                    animationManager.BlendNewAnimation("fall", PSConstants.jumpAnimationSpeeds[12],
                        PSConstants.jumpBlendRates[12], true, false, false,
                        ref currentFrame);
                }
            }

            // The list is created even when no beam models are given, so the foreach loops in
            // SetActualState and DrawBeams just do nothing.
            m_beams = new List<Attachable>();
            if (beams != null)
            {
                // Only the first two beam models are used, one attached to the upper spine bone
                // and one to the head bone.
                m_beams.Add(new Attachable(beams[0], "Bip01_Spine2"));
                m_beams.Add(new Attachable(beams[1], "Bip01_Head"));
            }

            if (animationManager != null && repulsionShape != null)
            {
                m_repulsionShape = new Attachable(repulsionShape, "Bip01_Head"); // Head
            }

            // DrawRepulsionFX grows this from 1 towards 5 and puts it back to 1 when it passes 5.
            RepulsionShapeSize = 1.0f;

            // Does nothing without a model, so outerCollisionSphere and blockShield stay unset for
            // model-less characters; LoadFromFile builds them from the file instead.
            SetupCollisionShapes();
        }

        //jammer powerup
        float m_jamTimeLeft;
        /// <summary>
        /// Length of a jam in seconds.
        /// </summary>
        float m_jamTime = 10.0f;
        bool m_beingJammed;
        /// <summary>
        /// Phase fed to Math.Sin in UpdateDetonationFlash; each call advances it by m_flashTimer /
        /// 50, and nothing here resets it.
        /// </summary>
        private float m_Flasher = 0.0f;

        //powerups
        //power hav
        int m_ShieldDurationTicks = PSConstants.ShieldDurationTicks;
        //power hav run
        int m_ShieldRechargeRateTicks = 1;
        //det
        int m_MaxChargeTicks = PSConstants.MaxChargeTicks;
        //det
        float m_MaxChargeTime = PSConstants.MaxChargeTime;
        //run
        float m_runAnimationModifier = 1.0f;
        //run
        float m_MovementAcceleration = 70f;
        //repel
        byte m_RepelMaxTicks = PSConstants.RepelMaxTicks;
        //repel
        float m_DashVelocity = PSConstants.DashVelocity;
        //pre
        byte m_DetonateChargeTicks = PSConstants.DetonateChargeTicks;

        /// <summary>
        /// Growth of RepulsionShapeSize per second in DrawRepulsionFX; going from 1 to 5 takes 4 /
        /// 3.25, about 1.23 seconds of drawing.
        /// </summary>
        private float RepulsionRate = 3.25f;

        /// <summary>
        /// Created in CommonSetup.
        /// </summary>
        public PSPersistentPerkSystem m_persistentPerksSys;

        //mega perk evasive
        public bool m_activeMegaPerkEvasive = false;
        /// <summary>
        /// Seconds since the evasive mega perk fired; SetActualState clears the perk and this timer
        /// once it reaches 60.
        /// </summary>
        public float m_megaPerkEvasiveTimer = 0.0f;
        
        //skynet
        public float m_targeterDistance = 0.0f;

        /// <summary>
        /// Returns true when any character, this one included, has this character as its lock
        /// target or potential target. It also stores in m_targeterDistance the distance from the
        /// first such character found, using CurrentState positions. When nobody is targeting, the
        /// stored distance keeps its old value.
        /// </summary>
        public bool IsTarget()
        {
            //if a player is targeting me
            for (int i = 0; i < CurrentGame.GameScreen.Characters.Length; i++)
            {
                if (CurrentGame.GameScreen.Characters[i].CurrentState.LockTarget == this.PlayerIndex ||
                    CurrentGame.GameScreen.Characters[i].CurrentState.PotentialTarget == this.PlayerIndex)
                {

                    Vector3 myDist = CurrentGame.GameScreen.Characters[i].CurrentState.Position - this.CurrentState.Position;
                    //send dist between
                    m_targeterDistance = myDist.Length();
                    
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Created in CommonSetup, cleared by ResetAllPerks and released in Unload.
        /// </summary>
        public PSCharacterPerkSystem m_perkSystem;
        /// <summary>
        /// Starts at 255 in CommonSetup; RemovePlayer touches the team list only when this value is
        /// a valid index into it.
        /// </summary>
        private byte teamID;
        //collision
        private string sizeString;
        /// <summary>
        /// Holds (outer sphere radius × 1.14) squared at scale 1; SquaredCombatRadius multiplies it
        /// by Scale squared. For example, radius 2 gives 2.28² ≈ 5.20, and at Scale 2 that becomes
        /// about 20.8.
        /// </summary>
        private float squaredCombatRadius;

        //powerups
        private Explosion bomb;
        /// <summary>
        /// Sphere the same size as the outer collision sphere; UpdateBlockShield moves it onto the
        /// body each frame and scales it by shield charge or the Big powerup.
        /// </summary>
        private CollisionSphere blockShield;
        private ParticleSystem bodyTrail;
        private ParticleEmitter trailEmitter;
        /// <summary>
        /// Four flame systems created in InitialiseToLevel; SetCurrentState scales all four and
        /// fires one particle from each when a detonation starts.
        /// </summary>
        private ParticleSystem[] detonateFlames;

        private ParticleSystem m_chargeParticles;
        private ParticleReceiver m_chargeReceiver;
        /// <summary>
        /// Emissive alpha of the body's non-emissive parts while a charge is full. UpdateTrails
        /// makes it pulse between 0.02 and 0.7 at 0.02 per frame, so each half of the pulse lasts
        /// (0.7 − 0.02) / 0.02 = 34 frames, and fades it by 0.01 per frame once charging stops.
        /// </summary>
        private float m_chargeGlow = 0.0f;
        /// <summary>
        /// Direction of the pulse: true while the glow should rise next, false while it should
        /// fall.
        /// </summary>
        private bool m_increaseChargeGlow = false;
        //kill score
        private ParticleSystem m_killStars;



        /// <summary>
        /// Created in InitialiseToLevel and moved, resized and recoloured every frame by
        /// UpdateLight.
        /// </summary>
        private PointLight light;

        /// <summary>
        /// Exposed through AttachedToTrail and set to false in InitialiseToLevel.
        /// </summary>
        private bool attachedToTrail = false;
        private ParticleEmitter poweredUpShieldEmitter;
        private ParticleEmitterBar poweredUpSwordEmitter;
        private TriangleStripEmitter swordStrip;
        private ParticleEmitter feetEmitters;

        public bool AttachedToTrail { get { return attachedToTrail; } set { attachedToTrail = value; } }

        //perks
        public void ResetAllPerks()
        {
            // Clears the perk system, then puts every perk-backed field back to its starting
            // value, so the getters give defaults even when perks are not switched off.
            m_perkSystem.Reset();

            m_ShieldDurationTicks = PSConstants.ShieldDurationTicks;
            m_ShieldRechargeRateTicks = 1;
            m_MaxChargeTicks = PSConstants.MaxChargeTicks;
            m_MaxChargeTime = PSConstants.MaxChargeTime;
            m_runAnimationModifier = 1.0f;
            m_MovementAcceleration = 70f;
            m_RepelMaxTicks = PSConstants.RepelMaxTicks;
            m_DashVelocity = PSConstants.DashVelocity; 
            m_DetonateChargeTicks = PSConstants.DetonateChargeTicks;
        }

        //sets correct perk variables
        public void SetPerkVariable(string perkName)
        {
            // Applies one perk by overwriting its field with the value for that tier, so applying
            // a lower tier after a higher one lowers the value again (Run1 after Run3 gives 80).
            // Names not listed here, including the Warning perks, change nothing.
            switch(perkName)
            {
                //run
                case "Run1":
                    m_MovementAcceleration = 80f;
                    // The run animation speed scales with acceleration relative to the base of 70:
                    // Run1 gives 80 / 70 ≈ 1.14 and Run3 gives 120 / 70 ≈ 1.71. SelectAnimation
                    // multiplies every run and strafe speed by this value.
                    m_runAnimationModifier = m_MovementAcceleration / 70.0f;
                    break;
                case "Run2":
                    m_MovementAcceleration = 90f;
                    m_runAnimationModifier = m_MovementAcceleration / 70.0f;
                    break;
                case "Run3":
                    m_MovementAcceleration = 120f;
                    m_runAnimationModifier = m_MovementAcceleration / 70.0f;
                    break;
                //repel
                case "Recovery1":
                    // Repel length in ticks; SelectAnimation speeds the repelled clip up by the
                    // default divided by this value, so the clip still fits the shorter repel.
                    m_RepelMaxTicks = 60;
                    break;
                case "Recovery2":
                    m_RepelMaxTicks = 40;
                    break;
                case "Recovery3":
                    m_RepelMaxTicks = 20;
                    break;
                //shield
                case "Shield1":
                    // Shield duration in ticks, returned by ShieldDurationTicks.
                    m_ShieldDurationTicks = 60;
                    break;
                case "Shield2":
                    m_ShieldDurationTicks = 120;
                    break;
                case "Shield3":
                    m_ShieldDurationTicks = 240;
                    break;
                //shield refresh rate
                case "ShieldRecharge1":
                    // Recharge rate returned by ShieldRechargeRateTicks.
                    m_ShieldRechargeRateTicks = 2;
                    break;
                case "ShieldRecharge2":
                    m_ShieldRechargeRateTicks = 4;
                    break;
                case "ShieldRecharge3":
                    m_ShieldRechargeRateTicks = 8;
                    break;
                //warning
                case "Warning1":
                // The Warning tiers set no variable here.
                case "Warning2":
                case "Warning3":
                    break;
                //pre time
                case "DetonateSpeed1":
                    // Ticks needed to charge a detonation, returned by DetonateChargeTicks.
                    m_DetonateChargeTicks = 40;
                    break;
                case "DetonateSpeed2":
                    m_DetonateChargeTicks = 20;
                    break;
                case "DetonateSpeed3":
                    m_DetonateChargeTicks = 5;
                    break;
                //det charge up time
                case "DashCharge1":
                    m_MaxChargeTicks = 100;
                        // Converts ticks to seconds at 60 ticks per second: 100 ticks gives about
                        // 1.667 seconds, 70 about 1.167 and 30 gives 0.5.
                        m_MaxChargeTime = m_MaxChargeTicks * (1.0f / 60.0f);
                    break;
                case "DashCharge2":
                    m_MaxChargeTicks = 70;
                        m_MaxChargeTime = m_MaxChargeTicks * (1.0f / 60.0f);
                    break;
                case "DashCharge3":
                    m_MaxChargeTicks = 30;
                        m_MaxChargeTime = m_MaxChargeTicks * (1.0f / 60.0f);
                    break;
                //dash
                case "Dash1":
                    // Dash speed returned by DashVelocity.
                    m_DashVelocity = 90f;
                    break;
                case "Dash2":
                    m_DashVelocity = 100f;
                    break;
                case "Dash3":
                    m_DashVelocity = 120f;
                    break;
            }
        }

        private Vector3 orbOffsetBottom = new Vector3(-0.46f, 0f, -0.08f);
        private Vector3 orbOffsetTop = new Vector3(-0.25f, 0f, -0.13f);
        
        /// <summary>
        /// Created in CommonSetup when a model exists; SelectAnimation returns at once while it is
        /// null.
        /// </summary>
        private AnimationControllerManager animationManager;

        //needed to select initial animation
        private AnimationPlayer animationPlayer;
        /// <summary>
        /// One controller per animation clip, keyed by clip name; only the two idle clips and
        /// botzilla report to AnimationEnded.
        /// </summary>
        private Dictionary<string, AnimationController> animationControllers;

        //sound effects
        public AudioEmitter emitter;
        /// <summary>
        /// A stopped XACT cue cannot be played again, so the play code fetches a new cue from the
        /// sound bank whenever a loop has to restart.
        /// </summary>
        private Cue fallLoop;
        private Cue chargeLoop;
        private Cue flameLoop;
        private Cue shieldLoop;
        private Cue stealthLoop;
        private Cue chainLoop;

        /// <summary>
        /// Set when an attack starts: true if the previous state was neither jumping nor falling.
        /// SelectAnimation needs it to be true before it will pick attack_quick.
        /// </summary>
        private bool doShortDashAttack;
        /// <summary>
        /// Shared by all characters and created once with room for 20 characters; SelectAnimation
        /// clears and reuses it to build animation names.
        /// </summary>
        private static StringBuilder stringBuilder;

        /// <summary>
        /// Part of the last measured velocity that points along gravity, written by
        /// GetMovementWithoutGravity.
        /// </summary>
        private Vector3 movementTowardsGravity;

        private List<Attachable> m_beams;
        //confused
        private Attachable m_confusedStars;
        /// <summary>
        /// Stars model loaded in InitialiseToLevel and wrapped in m_confusedStars on the head bone.
        /// </summary>
        private AdvancedModel m_confusedStarsModel;
        //repulsion
        private Attachable m_repulsionShape;

        /// <summary>
        /// Created at the start position with a zero vector in CommonSetup.
        /// </summary>
        public Segment targetSegment;
        public int spawnIndex;

        /// <summary>
        /// After the base setter applies the scale, m_scaleValue is pushed into the outer sphere
        /// and every inner shape so the collision volumes follow the character's size. In the
        /// constructor CommonSetup sets Scale before SetupCollisionShapes, so the outer sphere is
        /// still null and this step is skipped; in LoadFromFile the shapes already exist and are
        /// scaled.
        /// </summary>
        public override float Scale
        {
            get { return base.Scale; }
            set
            {
                base.Scale = value;
                if (outerCollisionSphere != null)
                {
                    outerCollisionSphere.Scale = m_scaleValue;
                    for (byte i = 0; i < collisionShapes.Count; i++)
                    {
                        collisionShapes[i].Scale = m_scaleValue;
                    }
                }
            }
        }

        public float ReducedScale
        {
            // Grows at 40 % of the real scale above 1: Scale 1 gives 1, Scale 2 gives 1.4 and
            // Scale 3.5 gives 2. It is used for light range, light intensity and the attack_max
            // threshold.
            get { return 1.0f + (Scale - 1.0f) / 2.5f; }
        }

        /// <summary>
        /// Places each collision shape at the smoothed transform scaled by m_scaleValue, plus the
        /// shape's Offset rotated by the character's rotation. The offset translation is applied
        /// after the scaled matrix, so offsets are not scaled: the outer sphere stays 1.2 units up
        /// at any size.
        /// </summary>
        protected override void UpdateShapes()
        {
            Matrix newLocal;
            newLocal = actualState.GetMatrix(m_scaleValue);
            newLocal = newLocal * Matrix.CreateTranslation(Global.SafeTransform(outerCollisionSphere.Offset, actualState.Rotation));
            outerCollisionSphere.actualState.SetMatrix(newLocal);

            for (byte i = 0; i < collisionShapes.Count; i++)
            {
                newLocal = actualState.GetMatrix(m_scaleValue);
                newLocal = newLocal * Matrix.CreateTranslation(Global.SafeTransform(collisionShapes[i].Offset, actualState.Rotation));
                collisionShapes[i].actualState.SetMatrix(newLocal);
            }
        }

        /// <summary>
        /// Same placement as UpdateShapes but for simulationState. Before moving each shape it
        /// copies the shape's actualState into previousSimulationState, so the shape keeps its last
        /// smoothed position as its previous one. It is called after CollisionResponse writes the
        /// resolved state and after a respawn.
        /// </summary>
        public void UpdateSimulationShapes()
        {
            Matrix newLocal;
            newLocal = simulationState.GetMatrix(m_scaleValue);
            newLocal = newLocal * Matrix.CreateTranslation(Global.SafeTransform(outerCollisionSphere.Offset, simulationState.Rotation));
            outerCollisionSphere.previousSimulationState.CopyFrom(outerCollisionSphere.actualState);
            outerCollisionSphere.simulationState.SetMatrix(newLocal);

            for (byte i = 0; i < collisionShapes.Count; i++)
            {
                newLocal = simulationState.GetMatrix(m_scaleValue);
                newLocal = newLocal * Matrix.CreateTranslation(Global.SafeTransform(collisionShapes[i].Offset, simulationState.Rotation));
                collisionShapes[i].previousSimulationState.CopyFrom(collisionShapes[i].actualState);
                collisionShapes[i].simulationState.SetMatrix(newLocal);
            }
        }

        /// <summary>
        /// Works out where one inner shape would be for any position and rotation without moving
        /// it: scale times rotation, translation set to the position, then the rotated offset
        /// added. Only the resulting translation is returned.
        /// </summary>
        public override Vector3 GetCollisionShapePosition(int shapeIndex, Vector3 position, Quaternion rotation)
        {
            Matrix local = scaleMatrix * Matrix.CreateFromQuaternion(rotation);
            // XNA keeps a matrix's translation in M41 to M43, so writing these sets the position
            // directly.
            local.M41 = position.X;
            local.M42 = position.Y;
            local.M43 = position.Z;
            local = local * Matrix.CreateTranslation(Global.SafeTransform(collisionShapes[shapeIndex].Offset, rotation));
            return local.Translation;
        }

        /// <summary>
        /// Index of the pelvis bone, set in InitialiseToLevel; UpdateTrails emits the body trail
        /// from this bone.
        /// </summary>
        private byte glowBoneIndex;
        /// <summary>
        /// Small offset from the pelvis, scaled by m_scaleValue and rotated with the bone before
        /// use.
        /// </summary>
        private Vector3 bodyTrailOffset;

        /// <summary>
        /// Set through the Camera property. It is used to cull distant sounds and for the wedge
        /// test while clinging, and Respawned dereferences it for the local player, so it must be
        /// set before a local respawn.
        /// </summary>
        private Camera camera;

        //timers
        private float m_idleTime = 0.0f;
        /// <summary>
        /// Seconds since the last IdleServos cue; PlayBeepsAndServo plays it again after more than
        /// 4 seconds.
        /// </summary>
        private float m_servoTime = 0.0f;
        /// <summary>
        /// Seconds since the last IdleBeeps cue; replayed after more than 3.5 seconds.
        /// </summary>
        private float m_beepTime = 0.0f;

        /// <summary>
        /// Displayed score that starts at 1.0 and climbs towards CurrentState.UnbankedScore at 6
        /// per second, but drops at once when the real score is lower; Died uses it to award
        /// points.
        /// </summary>
        private float lastUnbankedScore;

        public float LastUnbankedScore { get { return this.lastUnbankedScore; } }

        /// <summary>
        /// Returns 0 once Unload has cleared CurrentState.
        /// </summary>
        public float BankedScore { get { return CurrentState != null ? CurrentState.BankedScore : 0; } }

        /// <summary>
        /// Updates body, shield, feet, charge and sword particle effects for one frame.
        /// SetActualState skips it while detonating. The trail source is the pelvis in world space
        /// plus bodyTrailOffset, which is rotated by the character's rotation combined with the
        /// bone's own rotation so it follows the pose.
        /// </summary>
        private void UpdateTrails(float elapsedTime)
        {
            // Stays a no-op until InitialiseToLevel has created the emitters, and again after
            // UnloadParticleSystems clears them.
            if (trailEmitter == null)
                return;

            Matrix boneTranslation;
            boneTranslation = animationPlayer.GetAbsoluteTransform(glowBoneIndex) * currentWorld;
            Vector3 actualOffset = Global.SafeTransform(bodyTrailOffset * m_scaleValue,
                actualState.Rotation * Quaternion.CreateFromRotationMatrix(animationPlayer.GetAbsoluteTransform(glowBoneIndex)));

            boneTranslation.Translation += actualOffset;

            //set killstar anchor point
            m_killStars.SetAnchorPoint(outerCollisionSphere.actualState.Position);

            // Recolours the trail and charge particles only when the colour has changed, not on
            // every frame.
            if (bodyTrail.MinColor != colour)
            {
                bodyTrail.SetNewColor(colour);
                m_chargeParticles.SetNewMaxColor(colour);
            }

            // No body trail while the Stealth powerup is active.
            if (CurrentState.ActivePowerUp != PowerUpType.Stealth)
            {
                trailEmitter.UpdateRegularSpaced(elapsedTime, boneTranslation.Translation, false, m_scaleValue);
            }

            if (CurrentState.ActivePowerUp == PowerUpType.ConstantShield)
            {
                poweredUpShieldEmitter.UpdateRegularTimed(elapsedTime, boneTranslation.Translation, CurrentState.Velocity, false, m_scaleValue);
            }

            // Feet smoke is emitted only during a flourish; during a plain attack the emitter is
            // only moved to the current position, so the next flourish starts its smoke from where
            // the character now is.
            if (TestActionState(ActionStates.AttackFlourish))
            {
                feetEmitters.UpdateRegularSpaced(elapsedTime, actualState.Position, true, m_scaleValue);
            }
            else if (TestActionState(ActionStates.Attack))
            {
                feetEmitters.ResetPosition(actualState.Position);
            }

            //charging
            if (TestActionState(ActionStates.Charging))
            {
                //if not fully charged
                if ((float)CurrentState.ChargeTicks < MaxChargeTicks * m_scaleValue)
                {
                    // Full charge is MaxChargeTicks times the scale, so with 100 max ticks a
                    // character at scale 2 needs 200 ticks. Until then particles flow into the
                    // receiver at the body centre, with a strength of charge percentage times
                    // scale.
                    m_chargeReceiver.UpdateRegularTimed(elapsedTime, outerCollisionSphere.actualState.Position,
                                                    Vector3.Zero, false,
                                                    CurrentState.TicksToChargePercentage(CurrentState.ChargeTicks, m_scaleValue) * m_scaleValue, m_scaleValue);
                }
                else
                {
                    // At full charge the particles stay anchored on the body and the glow pulses
                    // instead.
                    m_chargeParticles.SetAnchorPoint(outerCollisionSphere.actualState.Position);
                    //if increase
                    if (m_increaseChargeGlow)
                    {
                        //if not reset to smallest
                        if (m_chargeGlow == 0.0f)
                        {
                            // A glow of exactly 0 here means the charge became full after the glow
                            // had faded completely; it jumps to 1 for a bright flash and then
                            // falls. After that it climbs back from 0.02, which is not 0, so the
                            // flash happens only once per charge.
                            m_chargeGlow = 1.0f;
                            m_increaseChargeGlow = false;
                        }
                        else//if reset then add
                        {
                            //increment
                            m_chargeGlow += 0.02f;
                            // Peak of the repeating pulse; the next frame starts falling.
                            if (m_chargeGlow >= 0.7f)
                            {
                                m_chargeGlow = 0.7f;
                                m_increaseChargeGlow = false;
                            }
                        }


                    }
                    else//if decrease
                    {
                        //decrement
                        m_chargeGlow -= 0.02f;
                        if (m_chargeGlow <= 0.02f)
                        {
                            // Floor of the pulse, kept above 0 so the one-off flash branch does
                            // not run again during the same charge.
                            m_chargeGlow = 0.02f;
                            m_increaseChargeGlow = true;
                        }
                    }
                }
            }
            else //if not charging
            {
                // Leaving the charge forces the glow to fade before anything else.
                m_increaseChargeGlow = false;
                //decrement
                if (m_chargeGlow > 0.0f)
                {
                    // Fades at 0.01 per frame, so a glow at 0.7 takes about 70 frames to vanish.
                    m_chargeGlow -= 0.01f;
                    if (m_chargeGlow <= 0.0f)
                    {
                        m_chargeGlow = 0.0f;
                        // Once fully faded, the flag is set so the next full charge starts with
                        // the flash to 1.
                        m_increaseChargeGlow = true;
                    }
                }
            }

            if (CurrentState.ActivePowerUp == PowerUpType.PowerAttack)
            {
                // With the flame powerup, sparks are emitted along the sword: attachables[0] is
                // the weapon, because InitialiseToLevel adds it first, and the bar starts 2 scaled
                // units back along its Right axis.
                poweredUpSwordEmitter.UpdateRegularTimed(elapsedTime,
                    attachables[0].actualState.Position - attachables[0].actualState.Right * 2 * m_scaleValue,
                    attachables[0].actualState.Right, CurrentState.Velocity, m_scaleValue);
            }
            else if (TestActionState(ActionStates.Attack) || TestActionState(ActionStates.AttackFlourish))
            {
                // Normal attacks draw a slash ribbon from 1.5 unscaled units back along the sword.
                swordStrip.UpdateCurrentSlash(attachables[0].actualState.Position - attachables[0].actualState.Right * 1.5f,
                    attachables[0].actualState.Right, m_scaleValue, colour);
            }
            else if (TestActionState(ActionStates.Dash))
            {
                // Dashes draw the ribbon from the body centre along the character's Up axis.
                swordStrip.UpdateCurrentSlash(outerCollisionSphere.actualState.Position, actualState.Up, m_scaleValue, colour);
            }

            // Runs on every call so existing slashes keep ageing even when none of the branches
            // above added to them.
            swordStrip.Update();
        }

        /// <summary>
        /// While a detonation is active, sizes the explosion from CurrentState.ExplosionSize: times
        /// 6 with ChainDetonate, otherwise times the scale taken from the unbanked score.
        /// </summary>
        private void UpdateExplosion()
        {
            if (CurrentState.IsActive(ActionStates.Detonate))
            {
                float size;
                size = CurrentState.ExplosionSize();
                if (CurrentState.ActivePowerUp == PowerUpType.ChainDetonate)
                {
                    size *= 6.0f;
                }
                else
                {
                    size *= PSScoring.GetScale(CurrentState.UnbankedScore); ;
                }

                bomb.Scale = size;
            }
        }

        /// <summary>
        /// Keeps the light on the body centre in the team colour. Its range follows ReducedScale,
        /// which replaces the range of 8 × radius given at creation, and its intensity is 1 plus
        /// the current charge.
        /// </summary>
        private void UpdateLight()
        {
            light.Position = outerCollisionSphere.actualState.Position;
            light.Range = ReducedScale;
            light.Colour = colour;
            light.Intensity = 1.0f + CurrentState.TicksToCharge(ReducedScale);
        }

        private float m_scaleFlash = 0.0f;
        private float m_flashTimer = 0.0f;
        
        /// <summary>
        /// Keeps the shield on the body centre. With the Big powerup, during the first 10 seconds
        /// of m_flashTimer, it is shown at full body scale whether or not the character is
        /// blocking. Otherwise, while blocking, it is sized by shield charge times scale. In any
        /// other case its scale is left as it was, and DrawBlockShield does not draw it.
        /// </summary>
        private void UpdateBlockShield(float elapsedTime)
        {
            blockShield.actualState.Position = outerCollisionSphere.actualState.Position;
            if (CurrentState.ActivePowerUp == PowerUpType.Big && m_flashTimer < 10.0f)
            {
                blockShield.Scale = m_scaleValue;
                return;
            }
            if (TestActionState(ActionStates.Block))
            {
                float charge = CurrentState.ShieldTicksToCharge();
                blockShield.Scale = charge * m_scaleValue;
            }
        }

        private bool repulsionVisible;
        /// <summary>
        /// Cleared by DrawRepulsionFX when the shape has grown past 5.
        /// </summary>
        public bool RepulsionVisible { get { return repulsionVisible; } set { repulsionVisible = value; } }

        /// <summary>
        /// Index into PSConstants.Weapons, used by InitialiseToLevel to load the sword model.
        /// </summary>
        public byte weaponID;
        /// <summary>
        /// Index into PSConstants.Hats; 0 means no hat.
        /// </summary>
        public byte hatID;
        /// <summary>
        /// Loaded in InitialiseToLevel; each is positioned and drawn only while its powerup, Big or
        /// DoubleExplosion, is active.
        /// </summary>
        private Attachable bigHat = null;
        private Attachable doubleHat = null;

        /// <summary>
        /// Overwritten in place by CloneFrom in SetCurrentState rather than replaced, so references
        /// to this object held elsewhere see the new values.
        /// </summary>
        public PSCharacterState CurrentState;
        /// <summary>
        /// Null until the first SetCurrentState, which creates it flagged Dead so that the first
        /// living snapshot counts as a respawn.
        /// </summary>
        private PSCharacterState wasState;

        public PSCharacterState WasState { get { return this.wasState; } }

        /// <summary>
        /// Set to false in CommonSetup.
        /// </summary>
        public bool IsPlayerControlled;

        //scale
        private bool m_isScaling = false;
        /// <summary>
        /// Scale at the moment the current growth began.
        /// </summary>
        private float m_startScale = 0.2f;
        /// <summary>
        /// Growth per second, computed as target divided by start scale.
        /// </summary>
        private float m_scaleSpeed = 0.0f;

        /// <summary>
        /// Direction category last written by UpdateMovementState.
        /// </summary>
        public MovementStates MovementDirection { get { return this.movementState; } }
        /// <summary>
        /// The stored value is for scale 1; squaring Scale keeps it a squared radius: at Scale 1.5
        /// it is multiplied by 2.25.
        /// </summary>
        public float SquaredCombatRadius { get { return this.squaredCombatRadius * Scale * Scale; } }
        public Explosion Explosion { get { return this.bomb; } }
        /// <summary>
        /// Setting this does not update team membership; InitialiseToLevel and RemovePlayer handle
        /// that.
        /// </summary>
        public byte TeamID { get { return this.teamID; } set { this.teamID = value; } }

        /// <summary>
        /// Setup shared by both construction paths. It places the character at (250, 250, 250)
        /// facing along the normalised −(1, 1, 1), copies that transform into actualState and
        /// previousSimulationState, sets scale 1, builds the animation player and controllers from
        /// the shared model, creates the perk systems and explosion, and marks the new state Dead.
        /// </summary>
        private void CommonSetup()
        {
            IsPlayerControlled = false;

            if (stringBuilder == null)
                stringBuilder = new StringBuilder(20);

            teamID = 255;

            movementTowardsGravity = Vector3.Zero;
            simulationState.Position = new Vector3(250f, 250f, 250f);
            simulationState.Forward = Global.SafeNormalise(-Vector3.One);
            // Right is Forward × world Up, and Up is rebuilt as Right × Forward, so Up ends up
            // perpendicular to both.
            simulationState.Right = Vector3.Cross(simulationState.Forward, Vector3.Up);
            simulationState.Up = Vector3.Cross(simulationState.Right, simulationState.Forward);
            base.UpdateRotation(ref simulationState);
            actualState.CopyFrom(simulationState);
            this.Scale = 1.0f; //Start small
            this.ApplyChangesToWorld();
            previousSimulationState.CopyFrom(actualState);
            // The smoothed display rotation starts equal to the real one so that there is no swing
            // on the first frame.
            dummyRotation = actualState.Rotation;

            this.targetSegment = new Segment(actualState.Position, Vector3.Zero);

            lastUnbankedScore = 1.0f;

            sizeString = "small";

            currentAttack = "";
            currentDash = "";
            currentIdleAnimation = "ready";

            m_perkSystem = new PSCharacterPerkSystem();
            m_persistentPerksSys = new PSPersistentPerkSystem();

            bomb = new Explosion(Matrix.Identity, 1.0f);

            // The model is shared by all characters; the player and controllers are only built
            // when they do not exist yet.
            if (model != null)
            {
                if (animationPlayer == null)
                    animationPlayer = new AnimationPlayer(ref model);

                if (animationControllers == null)
                {
                    animationControllers = new Dictionary<string, AnimationController>(model.Animations.Count);

                    foreach (KeyValuePair<string, AnimationClip> kvp in model.Animations)
                    {
                        AnimationController animController = new AnimationController(kvp.Value);
                        // Only these three play once and report their end, so AnimationEnded can
                        // return the idle to "ready".
                        if (kvp.Key == "idle1" || kvp.Key == "idle0" || kvp.Key == "botzilla")
                            animController.AnimationEnded += AnimationEnded;
                        animationControllers.Add(kvp.Key, animController);

                    }
                }

                animationManager = new AnimationControllerManager(model, ref animationControllers);
            }

            CurrentState = new PSCharacterState(this);
            CurrentState.Actions = ActionStates.Dead; //character always appears dead till they spawn
        }

        /// <summary>
        /// Releases every resource this character owns: it ends any jam, drops the state, unloads
        /// attachments, beams and the repulsion shape, stops and disposes the sound cues, and frees
        /// the animation, particles and perk system. Most members are null afterwards, so the
        /// per-frame and draw methods must not be called again.
        /// </summary>
        public void Unload()
        {
            EndJammer();

            // With CurrentState null, BankedScore returns 0.
            CurrentState = null;

            if (attachables != null)
            {
                for (int i = 0; i < attachables.Count; i++)
                {
                    attachables[i].Unload();
                }
                attachables.Clear();
                attachables = null;
            }

            if (m_beams != null)
            {
                for (int i = 0; i < m_beams.Count; i++)
                {
                    m_beams[i].Unload();
                }
                m_beams.Clear();
                m_beams = null;
            }

            if (m_repulsionShape != null)
            {
                m_repulsionShape.Unload();
                m_repulsionShape = null;
            }

            outerCollisionSphere = null;
            collisionShapes = null;

            if (fallLoop != null)
            {
                // AsAuthored lets each cue play the release it was authored with before being
                // disposed; StopLoops uses Immediate instead.
                fallLoop.Stop(AudioStopOptions.AsAuthored);
                fallLoop.Dispose();
                fallLoop = null;
            }

            if (chargeLoop != null)
            {
                chargeLoop.Stop(AudioStopOptions.AsAuthored);
                chargeLoop.Dispose();
                chargeLoop = null;
            }

            if (flameLoop != null)
            {
                flameLoop.Stop(AudioStopOptions.AsAuthored);
                flameLoop.Dispose();
                flameLoop = null;
            }

            if (shieldLoop != null)
            {
                shieldLoop.Stop(AudioStopOptions.AsAuthored);
                shieldLoop.Dispose();
                shieldLoop = null;
            }

            if (stealthLoop != null)
            {
                stealthLoop.Stop(AudioStopOptions.AsAuthored);
                stealthLoop.Dispose();
                stealthLoop = null;
            }

            if (chainLoop != null)
            {
                chainLoop.Stop(AudioStopOptions.AsAuthored);
                chainLoop.Dispose();
                chainLoop = null;
            }

            emitter = null;

            camera = null;

            if (animationManager != null)
            {
                animationManager.Unload();
                animationManager = null;
            }

            if (animationPlayer != null)
            {
                animationPlayer.Unload();
                animationPlayer = null;
            }

            if (animationControllers != null)
            {
                animationControllers.Clear();
                animationControllers = null;
            }

            if (trailEmitter != null)
            {
                trailEmitter.Unload();
                trailEmitter = null;
            }
            // The body trail itself is only dropped here, while UnloadParticleSystems also unloads
            // it.
            bodyTrail = null;

            if (poweredUpSwordEmitter != null)
            {
                poweredUpSwordEmitter.Unload();
                poweredUpSwordEmitter = null;
            }

            if (m_chargeReceiver != null)
            {
                m_chargeReceiver.Unload();
                m_chargeReceiver = null;
            }
            m_chargeParticles = null;

            if (feetEmitters != null)
            {
                feetEmitters.Unload();
                feetEmitters = null;
            }

            if (swordStrip != null)
            {
                swordStrip.Unload();
                swordStrip = null;
            }

            if (m_perkSystem != null)
            {
                m_perkSystem.Unload();
                m_perkSystem = null;
            }

            if (detonateFlames != null)
            {
                detonateFlames = null;
            }

        }

        /// <summary>
        /// Cuts every loop instantly without disposing the cues; the play code fetches fresh cues
        /// when a loop is next needed.
        /// </summary>
        public void StopLoops()
        {
            if (fallLoop != null)
            {
                fallLoop.Stop(AudioStopOptions.Immediate);
            }

            if (chargeLoop != null)
            {
                chargeLoop.Stop(AudioStopOptions.Immediate);
            }

            if (shieldLoop != null)
            {
                shieldLoop.Stop(AudioStopOptions.Immediate);
            }

            if (flameLoop != null)
            {
                flameLoop.Stop(AudioStopOptions.Immediate);
            }

            if (stealthLoop != null)
            {
                stealthLoop.Stop(AudioStopOptions.Immediate);
            }

            if (chainLoop != null)
            {
                chainLoop.Stop(AudioStopOptions.Immediate);
            }
        }

        /// <summary>
        /// Current attack charge derived from the charge ticks at this scale; used for the light
        /// intensity too.
        /// </summary>
        public float AttackCharge { get { return CurrentState.TicksToCharge(Scale); } }
        public float ShieldCharge { get { return CurrentState.ShieldTicksToCharge(); } }

        /// <summary>
        /// Squared radius of the block shield as last scaled by UpdateBlockShield.
        /// </summary>
        public float ShieldRadiusSquared { get { return blockShield.RadiusSquared; } }

        /// <summary>
        /// Clears the model shared by all characters on the base class; characters built after this
        /// get no animation player, controllers or model-based collision shapes.
        /// </summary>
        public static void ClearModel()
        {
            Character.model = null;
        }

        public Camera Camera { get { return this.camera; } set { this.camera = value; } }
        public AudioEmitter Emitter { get { return this.emitter; } }
        public PointLight Light { get { return this.light; } }

        /// <summary>
        /// Writes the outer sphere, an Int32 count and then each inner shape, which is the layout
        /// LoadFromFile reads back.
        /// </summary>
        public void SaveToFile(BinaryWriter writer)
        {
            outerCollisionSphere.SaveToFile(writer);
            writer.Write(collisionShapes.Count);
            for (byte i = 0; i < collisionShapes.Count; i++)
            {
                collisionShapes[i].SaveToFile(writer);
            }
        }

        /// <summary>
        /// Builds a model-less character from a saved shape file. The outer sphere and inner shapes
        /// are read before CommonSetup so that CommonSetup's Scale assignment reaches them, and
        /// each inner shape is read back as a sphere. The block shield is made last, matching the
        /// outer radius.
        /// </summary>
        public static PSCharacter LoadFromFile(BinaryReader reader)
        {
            PSCharacter character = new PSCharacter();

            character.outerCollisionSphere = CollisionSphere.LoadFromFile(reader);
            //convert outer collision sphere to combat radius
            character.squaredCombatRadius = character.outerCollisionSphere.Radius * 1.14f;
            character.squaredCombatRadius *= character.squaredCombatRadius;

            int count = reader.ReadInt32();
            character.collisionShapes = new List<CollisionShape>(count);
            for (byte i = 0; i < count; i++)
            {
                character.collisionShapes.Add(CollisionSphere.LoadFromFile(reader));
            }

            character.CommonSetup();
            character.blockShield = new CollisionSphere(character.outerCollisionSphere.Radius, Matrix.Identity);

            return character;
        }

        /// <summary>
        /// Sets the team and, when content is given, loads everything needed in a level: the weapon
        /// (always first in attachables, which later code reads as attachables[0]), an optional
        /// hat, the powerup hats, the confused stars, all particle systems and the light. It reads
        /// outerCollisionSphere and the pelvis bone, so collision shapes and the animation player
        /// must already exist.
        /// </summary>
        public void InitialiseToLevel(Microsoft.Xna.Framework.Content.ContentManager content, byte teamID)
        {
            this.teamID = teamID;

            if (content != null)
            {
                AdvancedModel weapon = content.Load<AdvancedModel>("Models/Weapons/" + PSConstants.Weapons[weaponID]);
                attachables.Add(new Attachable(weapon, "Bip01_Sword"));
                AdvancedModel hat;
                // Hat 0 means no hat, so the attachment list holds only the weapon.
                if (hatID != 0)
                {
                    hat = content.Load<AdvancedModel>("Models/Costumes/Hat/" + PSConstants.Hats[hatID]);
                    attachables.Add(new Attachable(hat, "Bip01_Head"));
                }

                bigHat = new Attachable(content.Load<AdvancedModel>("Models/Costumes/Hat/gentleman_robo"), "Bip01_Head");
                doubleHat = new Attachable(content.Load<AdvancedModel>("Models/Costumes/Hat/ArmyHat"), "Bip01_Head");
                m_confusedStarsModel = content.Load<AdvancedModel>("Models/RobotPieces/stars");
                m_confusedStars = new Attachable(m_confusedStarsModel, "Bip01_Head");
                bodyTrail = new GlowTrail(content);
                attachedToTrail = false;

                // The loop below and the detonation code in SetCurrentState both assume exactly
                // four flame systems.
                detonateFlames = new ParticleSystem[4];
                for (byte i = 0; i < 4; i++)
                {
                    detonateFlames[i] = new Flame(content);
                }

                trailEmitter = new ParticleEmitter(bodyTrail, 10, currentWorld.Translation, false);
                swordStrip = new TriangleStripEmitter(0.03f, 1, 1.0f, 200.0f);


                poweredUpShieldEmitter =
                    new ParticleEmitter(new ShieldParticles(content), 2, currentWorld.Translation, true);

                ParticleSystem[] feetGlows = new ParticleSystem[3];
                feetGlows[0] = new SmokeTrail1(content);
                feetGlows[1] = new SmokeTrail2(content);
                feetGlows[2] = new SmokeTrail3(content);
                feetEmitters = new ParticleEmitter(feetGlows, 1.5f, currentWorld.Translation, false);

                ParticleSystem[] sparks = new ParticleSystem[4];
                sparks[0] = new SwordParticles(content);
                sparks[1] = new SwordParticles1(content);
                sparks[2] = new SwordParticles2(content);
                sparks[3] = new SwordParticles3(content);
                poweredUpSwordEmitter = new ParticleEmitterBar(sparks, 20, 0.2f,
                    attachables[0].actualState.Position - attachables[0].actualState.Right * 1.5f,
                    attachables[0].actualState.Right * 1.5f, true, true);

                //charge up particles
                m_chargeParticles = new ChargeParticles(content);
                m_chargeReceiver = new ParticleReceiver(m_chargeParticles, 60, outerCollisionSphere.actualState.Position,
                    outerCollisionSphere.Radius * 2.5f, true);


                m_killStars = new KillStars(content);

                // The body trail follows the pelvis bone; UpdateTrails reads this index every
                // frame.
                glowBoneIndex = animationPlayer.BonePoses["Bip01_Pelvis"].Index;
                bodyTrailOffset = new Vector3(-0.12f, -0.01f, 0f);

                // The range given here only lasts until the first UpdateLight, which replaces it
                // with ReducedScale.
                this.light = new PointLight(base.OuterCollisionSphere.actualState.Position, this.Colour,
                    8f * base.OuterCollisionSphere.Radius, 4);
            }
        }

        /// <summary>
        /// Frees the level particle emitters and the body trail when a player leaves; with
        /// trailEmitter null, UpdateTrails returns at once afterwards.
        /// </summary>
        private void UnloadParticleSystems()
        {
            if (trailEmitter != null)
            {
                trailEmitter.Unload();
                trailEmitter = null;
            }

            if (m_chargeReceiver != null)
            {
                m_chargeReceiver.Unload();
                m_chargeReceiver = null;
            }

            if (feetEmitters != null)
            {
                feetEmitters.Unload();
                feetEmitters = null;
            }

            if (poweredUpShieldEmitter != null)
            {
                poweredUpShieldEmitter.Unload();
                poweredUpShieldEmitter = null;
            }

            if (poweredUpSwordEmitter != null)
            {
                poweredUpSwordEmitter.Unload();
                poweredUpSwordEmitter = null;
            }

            if (bodyTrail != null)
            {
                bodyTrail.Unload();
                bodyTrail = null;
            }
        }

        /// <summary>
        /// Builds the collision shapes from the shared model: an outer sphere 1.4 times the first
        /// mesh's bounding radius, lifted 1.2 units, and two inner spheres of radius 0.7 at heights
        /// 0.7 and 1.7, the upper one nudged 0.05 forward. The block shield gets the outer radius.
        /// </summary>
        private void SetupCollisionShapes()
        {
            if (model != null)
            {
                this.OuterCollisionSphere = new CollisionSphere(model.Meshes[0].BoundingSphere.Radius * 1.4f,
                    Matrix.Identity);
                outerCollisionSphere.Offset = new Vector3(0f, 1.2f, 0f);
                //convert outer collision sphere to combat radius
                squaredCombatRadius = outerCollisionSphere.Radius * 1.14f;
                squaredCombatRadius *= squaredCombatRadius;

                this.collisionShapes.Add(new CollisionSphere(0.7f, Matrix.Identity));
                this.collisionShapes[this.collisionShapes.Count - 1].Offset = new Vector3(0f, 0.7f, 0f);

                this.collisionShapes.Add(new CollisionSphere(0.7f, Matrix.Identity));
                this.collisionShapes[this.collisionShapes.Count - 1].Offset = new Vector3(0f, 1.7f, 0.05f);

                blockShield = new CollisionSphere(outerCollisionSphere.Radius, Matrix.Identity);
            }
        }

        /// <summary>
        /// Runs on the killer's object. It records statistics (a local killer gains a kill and
        /// absorbed points; a local victim gains a death and lost points) and then bursts stars
        /// coloured by the victim's score. It uses the victim's wasState, which holds the score
        /// from before the death.
        /// </summary>
        public void SpawnKillStars(byte victimIndex)
        {
            PSCharacter victim = GameplayScreen.Instance.Characters[victimIndex];

            //track kill
            if (IsLocal)
            {
                PSStatistics.Instance.IncrementKillCount();
                PSStatistics.Instance.AddToCount(PSStatistics.Counts.AbsorbedPoints,
                    (int)CurrentGame.GameScreen.Characters[victimIndex].wasState.UnbankedScore);
            }
            else if (victimIndex == GameplayScreen.Instance.LocalPlayerIndex)
            {
                //track death
                PSStatistics.Instance.IncrementDeathCount(false);
                PSStatistics.Instance.AddToCount(PSStatistics.Counts.PointsLost,
                    (int)CurrentGame.GameScreen.Characters[victimIndex].wasState.UnbankedScore);
            }

            //spawn a bunch of particles
            if (m_killStars != null && GameplayScreen.Instance.Characters[victimIndex].wasState != null)
            {
                // The position is taken relative to the killer, because UpdateTrails keeps the
                // star system anchored on this character each frame.
                Vector3 anchor = victim.outerCollisionSphere.actualState.Position - this.outerCollisionSphere.actualState.Position;
                m_killStars.SetNewColorAverage(PSScoring.GetColor(GameplayScreen.Instance.Characters[victimIndex].wasState.UnbankedScore));
                // Nine stars per point of unbanked score, truncated: a score of 3.5 gives 31
                // stars.
                int count = (int)(GameplayScreen.Instance.Characters[victimIndex].wasState.UnbankedScore * 9);

                for (int i = 0; i < count; ++i)
                {
                    Vector3 vel = FastRandom.Instance.NextUniformVector3() * FastRandom.Instance.Next(50, 80);
                    m_killStars.AddParticle(anchor, vel);
                }
            }
        }

        /// <summary>
        /// Does nothing on a dedicated server or before the first snapshot. Otherwise it freezes
        /// the local camera, ends any jam, and calls Died with whether the previous state was
        /// detonating, which marks a self-detonation.
        /// </summary>
        public void Die()
        {
            if (!CurrentGame.GameScreen.IsDedicatedServer && wasState != null)
            {
                if (IsLocal)
                    GameplayScreen.Instance.Camera.IsAbleToMove = false;
                
                EndJammer();
                Died(wasState.IsActive(ActionStates.Detonate));
            }
        }

        /// <summary>
        /// Takes a new authoritative snapshot. The old CurrentState is copied into wasState before
        /// being overwritten, then contact counts, statistics and the transition effects are
        /// updated by comparing the two. The transition checks form one else-if chain in priority
        /// order, so only the first matching event is handled per snapshot; for example, a respawn
        /// and an attack start together only trigger Respawned. The charge-release check at the end
        /// runs independently.
        /// </summary>
        public void SetCurrentState(PSCharacterState state)
        {
            if (wasState == null)
            {
                wasState = new PSCharacterState();
                wasState.Actions = ActionStates.Dead;
                // The first wasState takes the current contact part so the contact comparison
                // below starts from the character's own value.
                wasState.ContactMeshPart = contactMeshPart;
            }
            else
            {
                wasState.CloneFrom(CurrentState);
            }

            CurrentState.CloneFrom(state);

            // Moves this character's count from the old mesh part to the new one so that
            // CharactersInContact stays balanced; each index is range-checked, so values such as
            // −1 for no contact are simply skipped.
            if (contactMeshPart != CurrentState.ContactMeshPart && Level.Instance != null
                        && Level.Instance.MeshPartOctree != null)
            {
                if (contactMeshPart >= 0 && contactMeshPart < Level.Instance.MeshPartOctree.MeshParts.Length)
                    Level.Instance.MeshPartOctree.MeshParts[contactMeshPart].CharactersInContact--;
                contactMeshPart = CurrentState.ContactMeshPart;
                if (contactMeshPart >= 0 && contactMeshPart < Level.Instance.MeshPartOctree.MeshParts.Length)
                    Level.Instance.MeshPartOctree.MeshParts[contactMeshPart].CharactersInContact++;
            }

            //stats tracking
            if (IsLocal)
            {
                // Counts a powerup once, when it first becomes active; values not listed in the
                // switch count nothing.
                if (wasState.ActivePowerUp != state.ActivePowerUp)
                {
                    switch (state.ActivePowerUp)
                    {
                        case PowerUpType.ChainDetonate:
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.PowerupChainDetonation);
                            break;
                        case PowerUpType.ConstantShield:
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.PowerupShield);
                            break;
                        case PowerUpType.PowerAttack:
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.PowerupFlameSword);
                            break;
                        case PowerUpType.Stealth:
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.PowerupStealth);
                            break;
                        case PowerUpType.DoubleExplosion:
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.PowerupDoubleExplosion);
                            break;
                        case PowerUpType.Big:
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.PowerupBig);
                            break;
                        case PowerUpType.Unlock:
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.PowerupUnlock);
                            break;
                    }
                }
            }




            // A Dead-to-alive change means a spawn, which restores trails, shapes and the camera.
            if (wasState.IsActive(ActionStates.Dead) && !state.IsActive(ActionStates.Dead))
            {
                Respawned();
            }
            else if (state.IsActive(ActionStates.Detonate) && !wasState.IsActive(ActionStates.Detonate))
            {
                if (IsLocal)
                {
                    PSStatistics.Instance.IncrementCount(PSStatistics.Counts.Detonation);
                }

                if (!CurrentGame.GameScreen.IsDedicatedServer)
                {
                    // Both the smoothed and simulated positions of the explosion and its sphere
                    // are set to the body centre, so it does not appear to slide from where it
                    // last was.
                    bomb.actualState.Position = outerCollisionSphere.actualState.Position;
                    bomb.simulationState.Position = outerCollisionSphere.actualState.Position;
                    bomb.OuterCollisionSphere.actualState.Position = outerCollisionSphere.actualState.Position;
                    bomb.OuterCollisionSphere.simulationState.Position = outerCollisionSphere.actualState.Position;
                    bomb.Colour = PSScoring.GetColor(CurrentState.UnbankedScore);
                    // The flames are sized by the same score-based scale that UpdateExplosion
                    // applies to the explosion when ChainDetonate is not active.
                    float explodeScale = PSScoring.GetScale(CurrentState.UnbankedScore);

                    if (detonateFlames != null)
                    {
                        for (byte i = 0; i < 4; i++)
                        {
                            detonateFlames[i].ScaleSizes(explodeScale);
                            detonateFlames[i].AddParticle(base.OuterCollisionSphere.actualState.Position, Vector3.Zero);
                        }
                    }

                    GameplayScreen myGameplay = CurrentGame.GameScreen as GameplayScreen;
                    if (myGameplay != null)
                        myGameplay.PlayerVisualDetonation(PlayerIndex);
                }
            }
            else if (state.IsActive(ActionStates.Attack) != wasState.IsActive(ActionStates.Attack))
            {
                if (state.IsActive(ActionStates.Attack))
                {
                    if (IsLocal)
                    {
                        PSStatistics.Instance.IncrementCount(PSStatistics.Counts.Attack);
                    }
                    // Clearing the choice makes SelectAnimation pick a fresh attack variant for
                    // this attack.
                    currentAttack = "";
                    // Only an attack started on the ground may become attack_quick; an attack
                    // started in the air also stops the fall loop.
                    if (!wasState.IsActive(ActionStates.Jump) && !wasState.IsActive(ActionStates.Fall))
                    {
                        doShortDashAttack = true;
                    }
                    else
                    {
                        doShortDashAttack = false;
                        if (fallLoop != null && fallLoop.IsPlaying)
                        {
                            fallLoop.Stop(AudioStopOptions.Immediate);
                        }
                    }
                }
                else if (IsLocal && CurrentGame.GameScreen.Local.m_redLockon &&
                    !state.IsActive(ActionStates.DetonateCharge) && !state.IsActive(ActionStates.Repelled) &&
                    !state.IsActive(ActionStates.AttackFlourish) && !state.IsActive(ActionStates.Dead))
                {
                    // An attack that ended while the red lock-on was showing, without turning into
                    // a charge, repel, flourish or death, is reported as a miss.
                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "MISS");
                }
            }
            else if (IsLocal && state.IsActive(ActionStates.Dash) && !wasState.IsActive(ActionStates.Dash))
            {
                PSStatistics.Instance.IncrementCount(PSStatistics.Counts.Dash);
            }
            else if (state.IsActive(ActionStates.Jump) && !wasState.IsActive(ActionStates.Jump) ||
                state.IsActive(ActionStates.JumpDouble) && !wasState.IsActive(ActionStates.JumpDouble))
            {
                if (IsLocal)
                {
                    PSStatistics.Instance.IncrementCount(PSStatistics.Counts.Jump);
                }
                // Resetting to None makes SelectAnimation derive the jump direction from input on
                // the jump's first frame.
                jumpDirection = MovementStates.None;
                if (Global.devData.soundEffects.active &&
                    wasState.IsActive(ActionStates.Cling) && FastRandom.Instance.Chance(0.3f))
                {
                    // 30 % chance of a release emote when the jump leaves a wall.
                    ScreenManager.soundBank.PlayCue("emote_cling_release_" + sizeString, ScreenManager.listener, emitter);
                }
            }
            //slamming
            else if (state.IsActive(ActionStates.Slam) ^ wasState.IsActive(ActionStates.Slam))
            {
                // The start of a slam is only counted; the end of a slam may trigger the evasive
                // mega perk.
                if (state.IsActive(ActionStates.Slam))
                {
                    if (IsLocal)
                    {
                        PSStatistics.Instance.IncrementCount(PSStatistics.Counts.Slam);
                    }
                }
                else if (!state.IsActive(ActionStates.Dead) && !state.IsActive(ActionStates.DetonateCharge) &&
                    m_perkSystem.HasPerk("MegaPerkEvasive") && !m_activeMegaPerkEvasive)
                {
                    // Fires only if the character survived the slam, is not charging a detonation,
                    // owns the perk and the perk is not already running; SetActualState turns it
                    // off after 60 seconds.
                    m_activeMegaPerkEvasive = true;
                    m_megaPerkEvasiveTimer = 0.0f;
                    if (!CurrentGame.GameScreen.IsDedicatedServer)
                        StartJammer();
                }
            }

            // A charge that ended without turning into an attack or a dash counts as a release;
            // only when the character is also blocking does it play the release visual, and the
            // sound for the local player.
            if (!state.IsActive(ActionStates.Charging) && wasState.IsActive(ActionStates.Charging) &&
                !state.IsActive(ActionStates.Attack) && !state.IsActive(ActionStates.Dash))
            {
                //"critical"
                if (state.IsActive(ActionStates.Block))
                {
                    GameplayScreen myGameplay = CurrentGame.GameScreen as GameplayScreen;
                    if (myGameplay != null)
                        myGameplay.PlayerVisualChargeRelease(PlayerIndex);

                    if (Global.devData.soundEffects.active)
                    {
                        if (CurrentGame.GameScreen.LocalPlayerIndex == PlayerIndex)
                        {
                            ScreenManager.soundBank.PlayCue("charge_release");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-frame update of the displayed character. It copies the smoothed target state, then
        /// on non-dedicated instances runs animation, lights, attachments, trails, jammer,
        /// explosion and idle sounds. The order matters: ApplyChangesToWorld refreshes currentWorld
        /// and the animation update refreshes the bone pose, and both must happen before any bone
        /// transform is read below.
        /// </summary>
        public void SetActualState(float elapsedTime, ref Entity.EntityState targetState)
        {
            actualState.CopyFrom(targetState);
            //change unbanked score for points
            if (lastUnbankedScore < CurrentState.UnbankedScore)
            {
                // Rises at 6 points per second, so going from 1 to 4 takes half a second; any
                // overshoot is corrected on the next frame by the else branch.
                lastUnbankedScore += 6.0f * elapsedTime;
            }
            else
                lastUnbankedScore = CurrentState.UnbankedScore;

            this.ApplyChangesToWorld();

            // Outside attacks, detonation and clinging, the display rotation eases towards the
            // real one by elapsedTime × 3, about 5 % per frame at 60 fps; in those states it is
            // aligned to the Up vector instead.
            if (!TestActionState(ActionStates.Attack | ActionStates.DetonateCharge | ActionStates.Detonate | ActionStates.Cling))
            {
                //Interpolate to the new rotation so it's nice and smooth
                dummyRotation = Quaternion.Slerp(dummyRotation, actualState.Rotation, elapsedTime * 3.0f);
            }
            else
            {
                PhysicsController.GetAlignment(actualState.Up, "up", ref dummyRotation, 1.0f, elapsedTime);
            }

            // While dead, nothing below runs: no sound placement, shield, animation, trails, jam
            // countdown or idle sounds.
            if (TestActionState(ActionStates.Dead))
            {
                return;
            }

            if (m_activeMegaPerkEvasive)
            {
                m_megaPerkEvasiveTimer += elapsedTime;
                if (m_megaPerkEvasiveTimer >= 60.0f)
                {
                    m_activeMegaPerkEvasive = false;
                    m_megaPerkEvasiveTimer = 0.0f;
                }
            }

            if (emitter != null)
            {
                emitter.Position = actualState.Position;
                emitter.Forward = actualState.Forward;
                emitter.Up = actualState.Up;
                emitter.Velocity = actualState.Velocity;
            }

            UpdateBlockShield(elapsedTime);

            if (CurrentGame.GameScreen.IsDedicatedServer == false)
            {
                if (IsLocal)
                {
                    PSStatistics.Instance.Update(elapsedTime);
                }

                // The size name chosen here picks the sound names and animation rows for the rest
                // of this frame.
                sizeString = PSScoring.GetSizeStringFromScale(m_scaleValue);

                SelectAnimation(elapsedTime);
                // The pose must be updated here, before the bone transforms below are read.
                animationManager.Update(elapsedTime, animationPlayer, model.SkinInfoCollections);

                UpdateLight();

                foreach (Attachable attachable in attachables)
                {
                    attachable.CurrentWorld = animationPlayer.GetAbsoluteTransform(animationPlayer.BonePoses[attachable.ParentBone].Index) * currentWorld;
                }

                if (CurrentState.ActivePowerUp == PowerUpType.Big)
                {
                    bigHat.CurrentWorld = animationPlayer.GetAbsoluteTransform(animationPlayer.BonePoses[bigHat.ParentBone].Index) * currentWorld;
                }
                else if (CurrentState.ActivePowerUp == PowerUpType.DoubleExplosion)
                {
                    doubleHat.CurrentWorld = animationPlayer.GetAbsoluteTransform(animationPlayer.BonePoses[doubleHat.ParentBone].Index) * currentWorld;
                }

                //confused stars
                Matrix localRotation = Matrix.CreateRotationX(m_jamTimeLeft * 8.0f);
                m_confusedStars.CurrentWorld = localRotation * animationPlayer.GetAbsoluteTransform(animationPlayer.BonePoses[m_confusedStars.ParentBone].Index) * currentWorld;

                foreach (Attachable beam in m_beams)
                {
                    beam.CurrentWorld = animationPlayer.GetAbsoluteTransform(animationPlayer.BonePoses[beam.ParentBone].Index) * currentWorld;
                }


                // Trails stay frozen while a detonation is active.
                if ((CurrentState.Actions & ActionStates.Detonate) == 0)
                {
                    UpdateTrails(elapsedTime);
                }

                UpdateJammer(elapsedTime);
                UpdateExplosion();

                PlayBeepsAndServo(elapsedTime);
            }
        }

        /// <summary>
        /// Returns the explosion to scale 1 and the trail to normal ageing in the team colour,
        /// which undoes the faster ageing set by Died.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            bomb.Scale = 1.0f;
            if (bodyTrail != null)
            {
                bodyTrail.AgeingRate = 1;
                bodyTrail.SetNewColor(colour);
            }
        }

        /// <summary>
        /// Takes the player out of the ranking and frees particles when on a gameplay screen,
        /// resets perks, removes it from its team when TeamID is a valid team index, and then
        /// resets the base state.
        /// </summary>
        public override void RemovePlayer()
        {
            if (CurrentGame.GameScreen as GameplayScreen != null)
            {
                GameplayScreen.Instance.Ranking.RemovePlayer(this);
                UnloadParticleSystems();
            }

            ResetAllPerks();

            if (TeamID < CurrentGame.GameScreen.RuleSet.Teams.Length)
                CurrentGame.GameScreen.RuleSet.Teams[TeamID].RemoveMember(PlayerIndex);
            base.Reset();
            base.RemovePlayer();
            movementTowardsGravity = Vector3.Zero;
        }

        #region Collision Methods

        /// <summary>
        /// Resolves one contact. Nothing happens while detonating or charging a detonation, or for
        /// Limbo contacts. Otherwise it pushes the character out along the normal by the overlap
        /// and strips the normal part of the velocity so it slides. An airborne character may then
        /// grab a wall or land. The result is written to simulationState and the shapes follow.
        /// </summary>
        public override void CollisionResponse(Vector3 oldVel, ref Vector3 position, ref Vector3 velocity, ref Quaternion rotation, ref ActionStates actions, ref Vector3 collisionNormal, ref float intersection, CollisionTypes collisionType, float timeElapsed)
        {
            if (ActionStateHelper.Test(actions, ActionStates.DetonateCharge | ActionStates.Detonate) ||
                collisionType == CollisionTypes.Limbo)
                return;

            Vector3 newNormal = Vector3.Zero;

            Global.SafeNormalise(ref collisionNormal);

            position = position + collisionNormal * intersection;

            // Example: velocity (0, −10, 5) against a floor normal (0, 1, 0) gives a dot of −10,
            // so (0, −10, 0) is removed and (0, 0, 5) is left.
            newNormal = Vector3.Dot(velocity, collisionNormal) * collisionNormal;
            velocity = velocity - newNormal;

            if (ActionStateHelper.Test(actions, ActionStates.Jump | ActionStates.Fall) &&
                !ActionStateHelper.Test(actions, ActionStates.Attack | ActionStates.AttackFlourish | ActionStates.Repelled) &&
                collisionType != CollisionTypes.Bounce)
            {
                float gravityDot = Vector3.Dot(-CurrentState.GravityDirection, collisionNormal);
                float forwardDot = Vector3.Dot(CurrentState.Forward, collisionNormal);

                // A wall counts when its normal is within about 17.5° of perpendicular to gravity
                // (|dot| < 0.3) and the character faces into it (forward · normal < −0.3, more
                // than about 107° from the normal).
                if (gravityDot < 0.3f && gravityDot > -0.3f &&
                    forwardDot < -0.3f)
                {
                    // Only a falling character that is not blocking can cling; a character still
                    // flagged Jump bounces off instead.
                    if ((actions & (ActionStates.Block | ActionStates.Jump)) == 0)
                    {
                        if (ActionStateHelper.Test(actions, ActionStates.Charging))
                        {
                            // Clinging replaces every other flag, keeping only Charging.
                            actions = ActionStates.Landing | ActionStates.Cling | ActionStates.Charging;
                        }
                        else
                        {
                            actions = ActionStates.Landing | ActionStates.Cling;
                        }

                        // The character stops dead and turns to face the wall.
                        velocity = Vector3.Zero;
                        this.AlignToVector(-collisionNormal, "forward", 1f, ref rotation);
                    }
                }
                else if (gravityDot > 0.6f)
                {
                    ActionStates tempAction = actions & (ActionStates.Slam | ActionStates.Block
                        | ActionStates.Dash | ActionStates.Charging);

                    actions = ActionStates.Landing | tempAction;
                }
            }

            simulationState.Position = position;
            simulationState.Velocity = velocity;
            simulationState.Rotation = rotation;
            UpdateSimulationShapes();
        }

        /// <summary>
        /// Test if the character is looking at the specified player, with a spherical angle
        /// </summary>
        /// <param name="player"></param>
        /// <param name="angle">The cosine of the angle relative to the forward vector</param>
        /// <returns></returns>
        public bool IsFacingPlayerWithCone(PSCharacter player, float angle)
        {
            // The full 3D direction to the player is used, so height differences count; with angle
            // 0.5 the player must be within 60° of forward, and exactly 60° fails because the test
            // is strict.
            Vector3 v = Global.SafeNormalise(player.simulationState.Position - simulationState.Position);

            float dotResult = Vector3.Dot(v, simulationState.Forward);

            if (dotResult > angle)
                return true;
            return false;
        }

        /// <summary>
        /// Test if the character is looking at the specified player, with a circular angle
        /// </summary>
        /// <param name="player"></param>
        /// <param name="angle">The cosine of the angle relative to the forward vector</param>
        /// <returns></returns>
        public bool IsFacingPlayerWithWedge(PSCharacter player, float angle, out float dotResult)
        {
            return IsFacingPlayerWithWedge(player.simulationState.Position, angle, out dotResult);
        }

        /// <summary>
        /// Test if the character is looking at the specified player, with a circular angle
        /// </summary>
        /// <param name="player"></param>
        /// <returns></returns>
        public bool IsFacingPlayerWithWedge(Vector3 playerPosition, float angle, out float dotResult)
        {
            // The part of the offset along the character's Up is removed first, so height
            // differences are ignored and only the horizontal bearing counts.
            Vector3 toPlayer = playerPosition - simulationState.Position;
            Vector3 normalComponent = Vector3.Dot(simulationState.Up, toPlayer) * simulationState.Up;
            toPlayer = toPlayer - normalComponent;

            Global.SafeNormalise(ref toPlayer);
            dotResult = Vector3.Dot(toPlayer, simulationState.Forward);

            // While clinging the body faces the wall, so the test uses the camera's forward and
            // also requires the target to be behind the body; without a camera it returns false.
            // dotResult is always measured against the body's forward.
            if (TestActionState(ActionStates.Cling))
            {
                return (camera != null && Vector3.Dot(toPlayer, camera.actualState.Forward) > angle && dotResult < 0);
            }
            else
            {
                return (dotResult >= angle);
            }
        }

        #endregion

        #region Set Behaviour Functions

        /// <summary>
        /// Makes the character grow to the next level of Scale.
        /// </summary>
        public void UpdateScale(float scaleTarget, float elapsedTime)
        {
            // Grows Scale towards scaleTarget. The first call of a growth stores the start scale
            // and a speed of target divided by start per second: from 1 to 2 that is 2 per second,
            // about half a second. Overshoot is clamped to the target and ends the growth.
            if (!m_isScaling)
            {
                m_startScale = Scale;
                m_scaleSpeed = scaleTarget / m_startScale;
            }
            m_isScaling = true;

            if (Scale < scaleTarget)
            {
                Scale += m_scaleSpeed * elapsedTime;
            }

            if (Scale > scaleTarget)
            {
                Scale = scaleTarget;
                m_isScaling = false;
            }

            if (m_scaleValue <= 0.1f)
            {
                // Keeps m_scaleValue at 0.1 or more by writing the field directly, without going
                // through the Scale setter.
                m_scaleValue = 0.1f;
            }
        }

        #endregion

        /// <summary>
        /// Handles all character sound for the frame and is called from SelectAnimation;
        /// playActionSound is true when a new animation has just started. Characters more than 350
        /// units from the camera return before any sound, loop stopping included. Loops play only
        /// for the local player, and one-shot sounds follow the first matching action in priority
        /// order.
        /// </summary>
        private void PlayActionSound(bool playActionSound)
        {
            if (CurrentGame.GameScreen.IsDedicatedServer)
                return;

            if (camera != null)
            {
                Vector3 dist = camera.actualState.Position - actualState.Position;
                // 350 squared is 122500, the same limit PlayFootfall uses.
                if (dist.LengthSquared() > 350.0f * 350.0f)
                {
                    return;
                }
            }

            // A grounded character's fall loop is stopped at once, whoever it belongs to.
            if (!CurrentState.IsAirborne && fallLoop.IsPlaying)
            {
                fallLoop.Stop(AudioStopOptions.Immediate);
            }

            if (PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
            {
                if (TestActionState(ActionStates.Fall))
                {
                    // A loop that is not playing gets a new cue before it plays; a loop that is
                    // playing just has its 3D position updated.
                    if (!fallLoop.IsPlaying)
                    {
                        fallLoop = ScreenManager.soundBank.GetCue("flight_loop");
                        fallLoop.Apply3D(ScreenManager.listener, emitter);
                        fallLoop.Play();
                    }
                    else
                    {
                        fallLoop.Apply3D(ScreenManager.listener, emitter);
                    }
                }
                else if (fallLoop.IsPlaying)
                {
                    fallLoop.Stop(AudioStopOptions.AsAuthored);
                }

                if (TestActionState(ActionStates.Charging))
                {
                    if (!chargeLoop.IsPlaying)
                    {
                        // The charge loop is fetched with the current size name, so a loop that
                        // has stopped and restarts after growing uses the sound for the new size.
                        chargeLoop = ScreenManager.soundBank.GetCue("Charge_Loop_" + sizeString);
                        chargeLoop.Apply3D(ScreenManager.listener, emitter);
                        chargeLoop.Play();
                    }
                    else
                    {
                        chargeLoop.Apply3D(ScreenManager.listener, emitter);
                    }
                }
                else if (chargeLoop.IsPlaying)
                {
                    chargeLoop.Stop(AudioStopOptions.AsAuthored);
                }

                UpdatePowerupSounds();
            }

            if (playActionSound)
            {
                if (TestActionState(ActionStates.Attack))
                {
                    // A quick attack plays the swing sound and any other attack the dash attack
                    // sound, each with a 30 % chance of an added emote.
                    if (currentAttack == "attack_quick")
                    {
                        ScreenManager.soundBank.PlayCue("swing_" + sizeString, ScreenManager.listener, emitter);
                    }
                    else
                    {
                        ScreenManager.soundBank.PlayCue("Attack_Dash_" + sizeString, ScreenManager.listener, emitter);
                    }

                    if (FastRandom.Instance.Chance(0.3f))
                    {
                        ScreenManager.soundBank.PlayCue("emote_attack_" + sizeString, ScreenManager.listener, emitter);
                    }
                }
                else if (TestActionState(ActionStates.Dash))
                {
                    ScreenManager.soundBank.PlayCue("Dash", ScreenManager.listener, emitter);
                }
                else if (TestActionState(ActionStates.AttackFlourish))
                {
                    ScreenManager.soundBank.PlayCue("Flourish", ScreenManager.listener, emitter);

                    if (FastRandom.Instance.Chance(0.4f))
                    {
                        ScreenManager.soundBank.PlayCue("emote_flourish_" + sizeString, ScreenManager.listener, emitter);
                    }
                }
                else if (TestActionState(ActionStates.Block))
                {
                    ScreenManager.soundBank.PlayCue("shield_rise", ScreenManager.listener, emitter);

                    if (FastRandom.Instance.Chance(0.4f))
                    {
                        ScreenManager.soundBank.PlayCue("emote_block_" + sizeString, ScreenManager.listener, emitter);
                    }
                }
                else if (TestActionState(ActionStates.Landing))
                {
                    // Landing always cuts the fall loop before playing the landing or cling sound.
                    fallLoop.Stop(AudioStopOptions.Immediate);

                    if (TestActionState(ActionStates.Cling))
                    {
                        ScreenManager.soundBank.PlayCue("cling", ScreenManager.listener, emitter);

                        if (FastRandom.Instance.Chance(0.3f))
                        {
                            ScreenManager.soundBank.PlayCue("emote_cling_" + sizeString, ScreenManager.listener, emitter);
                        }
                    }
                    else
                    {
                        ScreenManager.soundBank.PlayCue("landing_small_med", ScreenManager.listener, emitter);

                        if (FastRandom.Instance.Chance(0.3f))
                        {
                            ScreenManager.soundBank.PlayCue("emote_land_light_" + sizeString, ScreenManager.listener, emitter);
                        }
                    }
                }
                else if (TestActionState(ActionStates.Detonate))
                {
                    ScreenManager.soundBank.PlayCue("explode_" + sizeString, ScreenManager.listener, emitter);

                    if (FastRandom.Instance.Chance(0.5f))
                    {
                        ScreenManager.soundBank.PlayCue("emote_explode_" + sizeString, ScreenManager.listener, emitter);
                    }
                }
                else if (TestActionState(ActionStates.DetonateCharge))
                {
                    ScreenManager.soundBank.PlayCue("pre_explode", ScreenManager.listener, emitter);

                    if (FastRandom.Instance.Chance(0.6f))
                    {
                        ScreenManager.soundBank.PlayCue("emote_build_explode_" + sizeString, ScreenManager.listener, emitter);
                    }
                }
                else if (TestActionState(ActionStates.Jump))
                {
                    ScreenManager.soundBank.PlayCue("jump_" + sizeString, ScreenManager.listener, emitter);

                    if (TestActionState(ActionStates.JumpDouble))
                    {
                        if (FastRandom.Instance.Chance(0.3f))
                        {
                            // Double jumps backwards or diagonally back use the back emote; any
                            // other direction uses the forward one.
                            if (jumpDirection == MovementStates.Back || jumpDirection == MovementStates.BackLeft ||
                                jumpDirection == MovementStates.BackRight)
                            {
                                ScreenManager.soundBank.PlayCue("emote_jump_double_back_" + sizeString,
                                    ScreenManager.listener, emitter);
                            }
                            else
                            {
                                ScreenManager.soundBank.PlayCue("emote_jump_double_forward_" + sizeString,
                                    ScreenManager.listener, emitter);
                            }
                        }
                    }
                    else
                    {
                        if (FastRandom.Instance.Chance(0.3f))
                        {
                            ScreenManager.soundBank.PlayCue("emote_jump_" + sizeString, ScreenManager.listener, emitter);
                        }
                    }
                }
                else if (TestActionState(ActionStates.Repelled))
                {
                    ScreenManager.soundBank.PlayCue("sword_v_sword", ScreenManager.listener, emitter);

                    if (FastRandom.Instance.Chance(0.6f))
                    {
                        ScreenManager.soundBank.PlayCue("emote_blocked_" + sizeString, ScreenManager.listener, emitter);
                    }
                }
                else if (movementState == MovementStates.NoMovement)
                {
                    // Only the idle0 and idle1 clips have an emote; "ready" and botzilla are
                    // silent.
                    switch (currentIdleAnimation)
                    {
                        case "ready":
                            break;
                        case "idle0":
                        case "idle1":
                            ScreenManager.soundBank.PlayCue("emote_idle_" + sizeString, ScreenManager.listener, emitter);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps one loop per powerup in step with the active powerup, for the local player only: a
        /// loop starts or follows the emitter while its powerup is active, and when it stops it
        /// plays a matching end sound.
        /// </summary>
        private void UpdatePowerupSounds()
        {
            if (CurrentState.ActivePowerUp == PowerUpType.ConstantShield)
            {
                if (!shieldLoop.IsPlaying)
                {
                    shieldLoop = ScreenManager.soundBank.GetCue("pup_shield_active");
                    shieldLoop.Apply3D(ScreenManager.listener, emitter);
                    shieldLoop.Play();
                }
                else
                {
                    shieldLoop.Apply3D(ScreenManager.listener, emitter);
                }
            }
            else if (shieldLoop.IsPlaying)
            {
                shieldLoop.Stop(AudioStopOptions.AsAuthored);
                ScreenManager.soundBank.PlayCue("pup_shield_end", ScreenManager.listener, emitter);
            }

            if (CurrentState.ActivePowerUp == PowerUpType.PowerAttack)
            {
                if (!flameLoop.IsPlaying)
                {
                    flameLoop = ScreenManager.soundBank.GetCue("pup_flame_active");
                    flameLoop.Apply3D(ScreenManager.listener, emitter);
                    flameLoop.Play();
                }
                else
                {
                    flameLoop.Apply3D(ScreenManager.listener, emitter);
                }
            }
            else if (flameLoop.IsPlaying)
            {
                flameLoop.Stop(AudioStopOptions.AsAuthored);
                ScreenManager.soundBank.PlayCue("pup_flame_end", ScreenManager.listener, emitter);
            }

            if (CurrentState.ActivePowerUp == PowerUpType.Stealth)
            {
                // In the RedVersusBlues rule set the stealth loop is not started, but an already
                // playing loop keeps having its 3D position updated.
                if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.RedVersusBlues)
                {
                    if (!stealthLoop.IsPlaying)
                    {
                        stealthLoop = ScreenManager.soundBank.GetCue("pup_stealth_active");
                        stealthLoop.Apply3D(ScreenManager.listener, emitter);
                        stealthLoop.Play();
                    }
                    else
                    {
                        stealthLoop.Apply3D(ScreenManager.listener, emitter);
                    }
                }
            }
            else if (stealthLoop.IsPlaying)
            {
                stealthLoop.Stop(AudioStopOptions.AsAuthored);
                ScreenManager.soundBank.PlayCue("pup_stealth_end", ScreenManager.listener, emitter);
            }

            if (CurrentState.ActivePowerUp == PowerUpType.ChainDetonate)
            {
                if (!chainLoop.IsPlaying)
                {
                    chainLoop = ScreenManager.soundBank.GetCue("pup_generic_active");
                    chainLoop.Apply3D(ScreenManager.listener, emitter);
                    chainLoop.Play();
                }
                else
                {
                    chainLoop.Apply3D(ScreenManager.listener, emitter);
                }
            }
            else if (chainLoop.IsPlaying)
            {
                chainLoop.Stop(AudioStopOptions.AsAuthored);
                ScreenManager.soundBank.PlayCue("pup_generic_end", ScreenManager.listener, emitter);
            }
        }

        /// <summary>
        /// Plays footstep sounds when the animation frame reaches either footfall frame since the
        /// last call. Below a squared speed of 35 × scale it plays a soft walk, otherwise the sized
        /// run sound, and it always adds the sized foley.
        /// </summary>
        private void PlayFootfall(int foot1, int foot2)
        {
            if (Global.devData.soundEffects.active)
            {
                if (camera != null && 
                    (camera.actualState.Position - actualState.Position).LengthSquared() > 122500f)
                    return;

                // The crossing test needs lastFrame from the previous call; the locomotion code
                // sets both counters to 0 when a new clip starts so the first step is caught.
                if ((lastFrame < foot1 && currentFrame >= foot1) || (lastFrame < foot2 && currentFrame >= foot2))
                {
                    if (speedSquared < 35f * m_scaleValue)
                    {
                        ScreenManager.soundBank.PlayCue("walk_soft", ScreenManager.listener, emitter);
                    }
                    else
                    {
                        ScreenManager.soundBank.PlayCue("run_" + sizeString, ScreenManager.listener, emitter);
                    }

                    ScreenManager.soundBank.PlayCue("foley_" + sizeString, ScreenManager.listener, emitter);
                }
            }
            lastFrame = currentFrame;
        }

        /// <summary>
        /// Idle servo and beep cues are timed separately for each character and played through its
        /// emitter.
        /// </summary>
        private void PlayBeepsAndServo(float elapsedTime)
        {
            if (Global.devData.soundEffects.active)
            {
                m_servoTime += elapsedTime;
                if (m_servoTime > 4.0f) //if we are past the max time
                {
                    m_servoTime = 0.0f;
                    ScreenManager.soundBank.PlayCue("IdleServos", ScreenManager.listener, emitter);
                }

                m_beepTime += elapsedTime;
                if (m_beepTime > 3.5f)
                {
                    m_beepTime = 0.0f;
                    ScreenManager.soundBank.PlayCue("IdleBeeps", ScreenManager.listener, emitter);
                }
            }
        }

        public void PlayLockOn()
        {
            if (Global.devData.soundEffects.active)
            {
                ScreenManager.soundBank.PlayCue("HUD_Locked_On", ScreenManager.listener, emitter);
            }
        }

        public void PlayGrowth()
        {
            if (Global.devData.soundEffects.active)
            {
                ScreenManager.soundBank.PlayCue("size_increase", ScreenManager.listener, emitter);
            }
        }

        /// <summary>
        /// Resets the character and moves its shapes and particle emitters to the spawn point, so
        /// trails and charge particles do not streak across from where it died. For the local
        /// player it retargets and resets the camera, which must be set by then.
        /// </summary>
        public void Respawned()
        {
            Reset();
            UpdateSimulationShapes();
            if (trailEmitter != null)
            {
                trailEmitter.ResetPosition(simulationState.Position);
            }
            if (feetEmitters != null)
            {
                feetEmitters.ResetPosition(simulationState.Position);
            }
            if (m_chargeReceiver != null)
            {
                m_chargeReceiver.ResetPosition(simulationState.Position);
            }
            if (IsLocal)
            {
                camera.SetNewTarget(this, PlayerIndex);
                camera.Reset();
            }
        }

        /// <summary>
        /// Plays the death effects. A death by another character gives perk points from the chain
        /// multiplier, plays the death visual and sounds. A self-detonation, on the local machine,
        /// awards (recent kills + chain multiplier) × (int)(LastUnbankedScore − 1) points: 3 kills,
        /// multiplier 2 and 4.6 score give 5 × 3 = 15. It can also grant the pacifist achievement,
        /// records the death and opens the death screen. In both cases the trail ages six times
        /// faster.
        /// </summary>
        public void Died(bool selfDetonated)
        {
            if (fallLoop != null && fallLoop.IsPlaying)
            {
                fallLoop.Stop(AudioStopOptions.Immediate);
            }

            //if we're not self detonating
            if (!selfDetonated)
            {
                m_perkSystem.AddPoints(CurrentGame.GameScreen.Local.GetChainKillMultiplier());
                GameplayScreen myGameplay = CurrentGame.GameScreen as GameplayScreen;
                if (myGameplay != null)
                    myGameplay.PlayerVisualDeath(PlayerIndex);

                if (emitter != null && Global.devData.soundEffects.active)
                {
                    ScreenManager.soundBank.PlayCue("sword_death", ScreenManager.listener, emitter);
                    ScreenManager.soundBank.PlayCue("Debris", ScreenManager.listener, emitter);

                    if (FastRandom.Instance.Chance(0.1f))
                    {
                        ScreenManager.soundBank.PlayCue("emote_death_sword_" + sizeString, ScreenManager.listener, emitter);
                    }
                }
            }
            else
            {
                //track death statistics for dying by self explosion
                if (IsLocal)
                {
                    //award points
                    int pointsGets = CurrentGame.GameScreen.Local.LastKills.Count +
                        CurrentGame.GameScreen.Local.GetChainKillMultiplier();

                    pointsGets *= (int)(LastUnbankedScore - 1);

                    m_perkSystem.AddPoints(pointsGets);

                    // The pacifist achievement needs the maximum score reached in this life
                    // without any sword or explosion kill.
                    if (wasState.UnbankedScore == PSScoring.MaxScore && 
                        PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.Kill) == 0 && 
                        PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.ExplodeKill) == 0)
                    {
                        PSAchievement.SetAchievement(EAchievements.ACH_PACIFIST);
                    }
                    
                    //get the most stats
                    PSStatistics.Instance.CheckCurrentLifeMaximums();

                    CurrentGame.GameScreen.Local.LastAttackerIndex = CurrentGame.GameScreen.LocalPlayerIndex;
                    CurrentGame.GameScreen.Local.LastDeathSelfExplosion = true;

                    GameplayScreen gameScreen = CurrentGame.GameScreen as GameplayScreen;
                    //bring up death screen
                    if (gameScreen != null)
                        gameScreen.ShowDeathScreen();
                }

                if (emitter != null && Global.devData.soundEffects.active && FastRandom.Instance.Chance(0.1f))
                {
                    ScreenManager.soundBank.PlayCue("emote_death_explode_" + sizeString, ScreenManager.listener, emitter);
                }
            }

            if (bodyTrail != null)
            {
                bodyTrail.AgeingRate = 6;
            }
        }

        /// <summary>
        /// When a one-shot idle clip ends, the idle timer restarts and the pose returns to "ready".
        /// </summary>
        private void AnimationEnded(object o, EventArgs args)
        {
            switch(animationManager.CurrentAnimation)
            {
                case "idle0":
                case "idle1":
                case "botzilla":
                    m_idleTime = 0.0f;
                    currentIdleAnimation = "ready";
                    break;
            }
        }

        // Animations:
        private string currentIdleAnimation;
        private string currentAttack;
        private string currentDash;
        private byte attackAnimationID;
        private byte flourishAnimationID;

        /// <summary>
        /// Sorts movement into one of eight directions relative to the body, or NoMovement. While
        /// jumping it uses the stick input expressed in the body's axes; otherwise it uses velocity
        /// with gravity removed and reports NoMovement below a squared speed of 2. It also updates
        /// speedSquared, but only when not jumping.
        /// </summary>
        private void UpdateMovementState(ref MovementStates state, bool isLocal)
        {
            Vector3 movement;
            if (TestActionState(ActionStates.Jump))
            {
                movement = actualState.Forward * CurrentState.MovementInput.Y + actualState.Right * CurrentState.MovementInput.X;
            }
            else
            {
                movement = GetMovementWithoutGravity();
                speedSquared = movement.LengthSquared();
                if (speedSquared < 2.0f)
                {
                    state = MovementStates.NoMovement;
                    return;
                }
            }

            Global.SafeNormalise(ref movement);
            // Any detected movement cancels a running idle clip.
            currentIdleAnimation = "ready";

            float forwardDot = Vector3.Dot(movement, actualState.Forward);
            float rightDot = Vector3.Dot(movement, actualState.Right);

            // A dot of 0.92 or more means within about 23° of an axis, which counts as straight
            // forward, back, left or right.
            if (forwardDot >= 0.92)
            {
                state = MovementStates.Forward;
                return;
            }
            if (forwardDot <= -0.92)
            {
                state = MovementStates.Back;
                return;
            }
            if (rightDot >= 0.92)
            {
                state = MovementStates.Right;
                return;
            }
            if (rightDot <= -0.92)
            {
                state = MovementStates.Left;
                return;
            }

            // Everything else is a diagonal decided by sign: moving at 45° forward-right gives
            // dots of 0.707 and 0.707, so ForwardRight.
            if (forwardDot > 0.001f)
            {
                if (rightDot > 0.001f)
                {
                    state = MovementStates.ForwardRight;
                    return;
                }
                state = MovementStates.ForwardLeft;
                return;
            }

            if (rightDot > 0.001f)
            {
                state = MovementStates.BackRight;
                return;
            }
            state = MovementStates.BackLeft;
        }

        /// <summary>
        /// Removes the part of the smoothed velocity that lies along gravity: velocity (3, −5, 4)
        /// with gravity (0, −1, 0) gives an amount of 5, so (0, −5, 0) is stored and (3, 0, 4) is
        /// returned.
        /// </summary>
        private Vector3 GetMovementWithoutGravity()
        {
            float gravityAmount = Vector3.Dot(actualState.Velocity, CurrentState.GravityDirection);
            movementTowardsGravity = gravityAmount * CurrentState.GravityDirection;
            return actualState.Velocity - movementTowardsGravity;
        }

        /// <summary>
        /// Picks one animation per frame from the action flags in priority order: detonation
        /// charge, attack, dash, flourish, block, repel, boost, landing, slam, cling, jump, fall,
        /// and then ground movement. sizeID 0, 1 or 2 picks the size row in the speed tables.
        /// BlendNewAnimation reports whether a new clip started, and that result goes to
        /// PlayActionSound.
        /// </summary>
        private void SelectAnimation(float elapsedTime)
        {
            if (animationManager == null)
                return;

            bool animationBlended = false;

            byte sizeID = 0;

            switch (sizeString)
            {
                case "small":
                    sizeID = 0;
                    break;
                case "med":
                    sizeID = 1;
                    break;
                case "big":
                    sizeID = 2;
                    break;
            }

            //calls idle animation
            if (CurrentState.Actions != ActionStates.None)
            {
                currentIdleAnimation = "ready";
            }

            //animation selection
            if (TestActionState(ActionStates.DetonateCharge))
            {
                animationBlended = animationManager.BlendNewAnimation("detonate",
                    PSConstants.combatAnimationSpeeds[6],
                    PSConstants.combatBlendRates[6], false, false, true,
                    ref currentFrame);
            }
            else if (TestActionState(ActionStates.Attack))
            {
                if (currentAttack == "")
                {
                    // The attack type is chosen once per attack. A charge above MaxChargeTicks ×
                    // ReducedScale, or the flame sword, gives attack_max. A charge of at most 40 %
                    // of MaxChargeTicks on a ground start gives attack_quick. Otherwise a normal
                    // attack is used: with 100 max ticks, 40 ticks or fewer is quick.
                    if (CurrentState.ChargeTicks > MaxChargeTicks * ReducedScale ||
                            CurrentState.ActivePowerUp == PowerUpType.PowerAttack)
                    {
                        currentAttack = "attack_max";
                    }

                    else if (CurrentState.ChargeTicks <= MaxChargeTicks * 0.4f && doShortDashAttack)
                    {
                        currentAttack = "attack_quick";
                    }

                    else
                    {
                        currentAttack = "attack";
                        // The attack and flourish variants are drawn together, so the flourish
                        // that may follow belongs to the same attack clip.
                        attackAnimationID = (byte)FastRandom.Instance.Next(2);
                        flourishAnimationID = (byte)FastRandom.Instance.Next(3);
                    }
                }

                switch (currentAttack)
                {
                    case "attack_quick":
                        animationBlended = animationManager.BlendNewAnimation("attack_quick",
                            PSConstants.attackAnimationSpeeds[0],
                            PSConstants.attackBlendRates[0], false, false, true,
                            ref currentFrame);
                        break;
                    case "attack_max":
                        animationBlended = animationManager.BlendNewAnimation("attack_max",
                            PSConstants.attackAnimationSpeeds[1],
                            PSConstants.attackBlendRates[1], false, false, true,
                            ref currentFrame);
                        break;
                    case "attack":
                       
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("attack");
                        stringBuilder.Append(attackAnimationID);

                        // The variant index follows the two special attacks in the speed tables,
                        // so attack variant n uses entry 2 + n.
                        animationBlended = animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.attackAnimationSpeeds[2 + attackAnimationID],
                            PSConstants.attackBlendRates[2 + attackAnimationID], false, false, true,
                            ref currentFrame);
                        break;
                }
            }
            else if (TestActionState(ActionStates.Dash))
            {
                if (currentDash == "")
                {
                    // A dash with fewer than 8 charge ticks (8 / 20 = 0.4) plays the quick dash.
                    if (((float)CurrentState.ChargeTicks / 20f) < 0.4f)
                    {
                        currentDash = "dash_quick";
                    }
                    else
                    {
                        currentDash = "dash";
                    }
                }

                switch (currentDash)
                {
                    case "dash_quick":
                        animationBlended = animationManager.BlendNewAnimation("dash_quick",
                            PSConstants.combatAnimationSpeeds[1],
                            PSConstants.combatBlendRates[1], false, false, true,
                            ref currentFrame);
                        break;
                    case "dash":
                        animationBlended = animationManager.BlendNewAnimation("dash",
                            PSConstants.combatAnimationSpeeds[0],
                            PSConstants.combatBlendRates[0], false, false, true,
                            ref currentFrame);
                        break;
                }

                // Each time a dash clip starts, a new sword-strip slash begins at the body centre.
                if (animationBlended && !CurrentGame.GameScreen.IsDedicatedServer)
                {
                    swordStrip.AddNewSlash(base.OuterCollisionSphere.actualState.Position, actualState.Up, m_scaleValue, colour);
                }
            }
            else if (TestActionState(ActionStates.AttackFlourish))
            {
                stringBuilder.Remove(0, stringBuilder.Length);
                stringBuilder.Append("flourish");
                stringBuilder.Append(attackAnimationID);
                stringBuilder.Append(flourishAnimationID);

                // The name joins both variant digits, for example attack 1 and flourish 2 give
                // "flourish12", and the table index 3 × 1 + 2 = 5.
                animationBlended = animationManager.BlendNewAnimation("flourish" +
                    attackAnimationID+ flourishAnimationID,
                     PSConstants.flourishAnimationSpeeds[3 * attackAnimationID + flourishAnimationID],
                     PSConstants.flourishBlendRates[3 * attackAnimationID + flourishAnimationID],
                     false, true, true, ref currentFrame);
            }
            else if (TestActionState(ActionStates.Block))
            {
                if (TestActionState(ActionStates.Fall) || TestActionState(ActionStates.Jump))
                {
                    animationBlended = animationManager.BlendNewAnimation("block_air",
                        PSConstants.combatAnimationSpeeds[3],
                        PSConstants.combatBlendRates[3], false, false, true,
                        ref currentFrame);
                }
                else
                {
                    animationBlended = animationManager.BlendNewAnimation("block",
                        PSConstants.combatAnimationSpeeds[2],
                        PSConstants.combatBlendRates[2], false, false, true,
                        ref currentFrame);
                }
            }
            else if (TestActionState(ActionStates.Repelled))
            {
                // The clip speeds up by the default repel length divided by the current one; with
                // the 78 ticks named in the field comment and Recovery3's 20, it plays 3.9 times
                // faster.
                animationBlended = animationManager.BlendNewAnimation("repelled",
                    PSConstants.combatAnimationSpeeds[4] * ((float)PSConstants.RepelMaxTicks / RepelMaxTicks),
                    PSConstants.combatBlendRates[4], false, false, true,
                    ref currentFrame);
            }
            else if (TestActionState(ActionStates.Boost))
            {
                animationBlended = animationManager.BlendNewAnimation("jump_rocket",
                    PSConstants.combatAnimationSpeeds[4],
                    PSConstants.combatBlendRates[4], false, false, true,
                    ref currentFrame);
            }
            else if (TestActionState(ActionStates.Landing))
            {
                if (TestActionState(ActionStates.Cling))
                {
                    animationBlended = animationManager.BlendNewAnimation("wallhang_grab",
                        PSConstants.miscAnimationSpeeds[5],
                        PSConstants.miscBlendRates[5], false, true, true,
                        ref currentFrame);
                }
                else
                {
                    switch (jumpDirection)
                    {
                        case MovementStates.Back:
                            // Landing clips slow by 0.2 per size step, so big characters land 0.4
                            // slower than small ones.
                            animationBlended = animationManager.BlendNewAnimation("land_back",
                                PSConstants.jumpAnimationSpeeds[8] - 0.2f * sizeID,
                                PSConstants.jumpBlendRates[8], false, CurrentState.MovementInput == Vector2.Zero, true,
                                ref currentFrame);
                            break;
                        case MovementStates.BackLeft:
                        case MovementStates.Left:
                            animationBlended = animationManager.BlendNewAnimation("land_left",
                                PSConstants.jumpAnimationSpeeds[10] - 0.2f * sizeID,
                                PSConstants.jumpBlendRates[10], false, CurrentState.MovementInput == Vector2.Zero, true,
                                ref currentFrame);
                            break;
                        case MovementStates.BackRight:
                        case MovementStates.Right:
                            animationBlended = animationManager.BlendNewAnimation("land_right",
                                PSConstants.jumpAnimationSpeeds[11] - 0.2f * sizeID,
                                PSConstants.jumpBlendRates[11], false, CurrentState.MovementInput == Vector2.Zero, true,
                                ref currentFrame);
                            break;
                        default:
                            animationBlended = animationManager.BlendNewAnimation("land_down",
                                PSConstants.jumpAnimationSpeeds[9] - 0.2f * sizeID,
                                PSConstants.jumpBlendRates[9], false, CurrentState.MovementInput == Vector2.Zero, true,
                                ref currentFrame);
                            break;
                    }
                }
            }
            else if (TestActionState(ActionStates.Slam))
            {
                animationBlended = animationManager.BlendNewAnimation("stop",
                    PSConstants.miscAnimationSpeeds[6],
                    PSConstants.miscBlendRates[6], false, false, true,
                    ref currentFrame);
            }
            else if (TestActionState(ActionStates.Cling))
            {
                animationBlended = animationManager.BlendNewAnimation("wallhang_ready",
                    PSConstants.miscAnimationSpeeds[6],
                    PSConstants.miscBlendRates[6], true, false, true,
                    ref currentFrame);
            }
            else if (TestActionState(ActionStates.Jump))
            {
                //hack fix here
                if (jumpDirection == MovementStates.None)
                {
                    // The direction was reset to None when the jump began; on the first jump frame
                    // it is set once from input, then kept for the rest of the jump and for the
                    // landing.
                    UpdateMovementState(ref jumpDirection, true);
                }

                if (TestActionState(ActionStates.JumpDouble))
                {
                    switch (jumpDirection)
                    {
                        case MovementStates.Back:
                            animationBlended = animationManager.BlendNewAnimation(
                                "jump_2nd_back",
                                PSConstants.jumpAnimationSpeeds[4],
                                PSConstants.jumpBlendRates[4], false, true, true,
                                ref currentFrame);
                            break;
                        case MovementStates.BackLeft:
                        case MovementStates.Left:
                            animationBlended = animationManager.BlendNewAnimation(
                                "jump_2nd_left",
                                PSConstants.jumpAnimationSpeeds[5],
                                PSConstants.jumpBlendRates[5], false, true, true,
                                ref currentFrame);
                            break;
                        case MovementStates.BackRight:
                        case MovementStates.Right:
                            animationBlended = animationManager.BlendNewAnimation(
                                "jump_2nd_right",
                                PSConstants.jumpAnimationSpeeds[6],
                                PSConstants.jumpBlendRates[6], false, true, true,
                                ref currentFrame);
                            break;
                        default:
                            animationBlended = animationManager.BlendNewAnimation(
                                "jump_2nd_up",
                                PSConstants.jumpAnimationSpeeds[7],
                                PSConstants.jumpBlendRates[7], false, true, true,
                                ref currentFrame);
                            break;
                    }
                }
                else
                {
                    switch (jumpDirection)
                    {
                        case MovementStates.Back:
                            animationBlended = animationManager.BlendNewAnimation("jump_back",
                                PSConstants.jumpAnimationSpeeds[0],
                                PSConstants.jumpBlendRates[0], false, true, true,
                                ref currentFrame);
                            break;
                        case MovementStates.BackLeft:
                        case MovementStates.Left:
                            animationBlended = animationManager.BlendNewAnimation("jump_left",
                                PSConstants.jumpAnimationSpeeds[1],
                                PSConstants.jumpBlendRates[1], false, true, true,
                                ref currentFrame);
                            break;
                        case MovementStates.BackRight:
                        case MovementStates.Right:
                            animationBlended = animationManager.BlendNewAnimation("jump_right",
                                PSConstants.jumpAnimationSpeeds[2],
                                PSConstants.jumpBlendRates[2], false, true, true,
                                ref currentFrame);
                            break;
                        default:
                            animationBlended = animationManager.BlendNewAnimation("jump_up",
                                PSConstants.jumpAnimationSpeeds[3],
                                PSConstants.jumpBlendRates[3], false, true, true,
                                ref currentFrame);
                            break;
                    }
                }
            }
            else if (TestActionState(ActionStates.Fall))
            {
                animationBlended = animationManager.BlendNewAnimation("fall",
                    PSConstants.jumpAnimationSpeeds[12],
                    PSConstants.jumpBlendRates[12], true, false, false,
                    ref currentFrame);
            }
            else
            {
                UpdateMovementState(ref movementState, true);
                switch (movementState)
                {
                    case MovementStates.NoMovement:
                        m_idleTime += elapsedTime;
                        // After 20 seconds standing still an idle clip is picked: botzilla for
                        // team 1 in RedVersusBlues, otherwise idle0 or idle1. Only "ready" is
                        // played looping, and AnimationEnded switches back to it when an idle clip
                        // finishes.
                        if (m_idleTime > 20.0f)
                        {
                            m_idleTime = 0.0f;
                            if (NetManager.Instance.GameInfo.RuleSetType == (byte)RuleSetTypes.RedVersusBlues && this.teamID == 1)
                            {
                                currentIdleAnimation = "botzilla";
                            }
                            else
                            {
                                currentIdleAnimation = "idle" + FastRandom.Instance.Next(2);
                            }

                        }
                        animationBlended = animationManager.BlendNewAnimation(currentIdleAnimation, PSConstants.miscAnimationSpeeds[0],
                            PSConstants.miscBlendRates[0], currentIdleAnimation == "ready", false, false, ref currentFrame); 
                        break;
                    case MovementStates.Forward:
                        // Slow forward movement walks instead of running: at scale 2 the limit is
                        // a squared speed of 70.
                        if (speedSquared < 35f * m_scaleValue)
                        {
                            if (animationManager.BlendNewAnimation("walk",
                                PSConstants.miscAnimationSpeeds[3], PSConstants.miscBlendRates[3],
                                true, false, true, ref currentFrame))
                            {
                                // A newly started locomotion clip resets both frame counters so
                                // that PlayFootfall's crossing test starts from the first frame.
                                currentFrame = 0;
                                lastFrame = 0;
                            }

                            PlayFootfall(27, 64);
                        }
                        else
                        {
                            stringBuilder.Remove(0, stringBuilder.Length);
                            stringBuilder.Append("run");
                            stringBuilder.Append("_");
                            stringBuilder.Append(sizeString);

                            // Run speeds are read from blocks of three per direction (forward 0–2,
                            // forward-left 3–5, forward-right 6–8, strafes 9–14, back diagonals
                            // 15–20, back 21–23) plus sizeID, and scaled by the run perk modifier.
                            if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                                PSConstants.runAnimationSpeeds[0 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[0 + sizeID],
                                true, false, true, ref currentFrame))
                            {
                                currentFrame = 0;
                                lastFrame = 0;
                            }

                            PlayFootfall(PSConstants.Footfalls[0 + sizeID, 0], PSConstants.Footfalls[0 + sizeID, 1]);
                        }
                        break;
                    case MovementStates.ForwardLeft:
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("run_left");
                        stringBuilder.Append("_");
                        stringBuilder.Append(sizeString);

                        if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.runAnimationSpeeds[3 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[3 + sizeID],
                            true, false, true, ref currentFrame))
                        {
                            currentFrame = 0;
                            lastFrame = 0;
                        }
                        PlayFootfall(PSConstants.Footfalls[0 + sizeID, 0], PSConstants.Footfalls[0 + sizeID, 1]);
                        break;
                    case MovementStates.ForwardRight:
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("run_right");
                        stringBuilder.Append("_");
                        stringBuilder.Append(sizeString);

                        if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.runAnimationSpeeds[6 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[6 + sizeID],
                            true, false, true, ref currentFrame))
                        {
                            currentFrame = 0;
                            lastFrame = 0;
                        }
                        PlayFootfall(PSConstants.Footfalls[0 + sizeID, 0], PSConstants.Footfalls[0 + sizeID, 1]);
                        break;
                    case MovementStates.Left:
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("strafe_left");
                        stringBuilder.Append("_");
                        stringBuilder.Append(sizeString);

                        if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.runAnimationSpeeds[9 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[9 + sizeID],
                            true, false, true, ref currentFrame))
                        {
                            currentFrame = 0;
                            lastFrame = 0;
                        }
                        PlayFootfall(PSConstants.Footfalls[6 + sizeID, 0], PSConstants.Footfalls[6 + sizeID, 1]);
                        break;
                    case MovementStates.Right:
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("strafe_right");
                        stringBuilder.Append("_");
                        stringBuilder.Append(sizeString);

                        if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.runAnimationSpeeds[12 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[12 + sizeID],
                            true, false, true, ref currentFrame))
                        {
                            currentFrame = 0;
                            lastFrame = 0;
                        }
                        PlayFootfall(PSConstants.Footfalls[9 + sizeID, 0], PSConstants.Footfalls[9 + sizeID, 1]);
                        break;
                    case MovementStates.BackLeft:
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("run_back_left");
                        stringBuilder.Append("_");
                        stringBuilder.Append(sizeString);

                        if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.runAnimationSpeeds[15 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[15 + sizeID],
                            true, false, true, ref currentFrame))
                        {
                            currentFrame = 0;
                            lastFrame = 0;
                        }
                        PlayFootfall(PSConstants.Footfalls[3 + sizeID, 0], PSConstants.Footfalls[3 + sizeID, 1]);
                        break;
                    case MovementStates.BackRight:
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("run_back_right");
                        stringBuilder.Append("_");
                        stringBuilder.Append(sizeString);

                        if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.runAnimationSpeeds[18 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[18 + sizeID],
                            true, false, true, ref currentFrame))
                        {
                            currentFrame = 0;
                            lastFrame = 0;
                        }
                        PlayFootfall(PSConstants.Footfalls[3 + sizeID, 0], PSConstants.Footfalls[3 + sizeID, 1]);
                        break;
                    case MovementStates.Back:
                        stringBuilder.Remove(0, stringBuilder.Length);
                        stringBuilder.Append("run_back");
                        stringBuilder.Append("_");
                        stringBuilder.Append(sizeString);

                        if (animationManager.BlendNewAnimation(stringBuilder.ToString(),
                            PSConstants.runAnimationSpeeds[21 + sizeID] * m_runAnimationModifier, PSConstants.runBlendRates[21 + sizeID],
                            true, false, true, ref currentFrame))
                        {
                            currentFrame = 0;
                            lastFrame = 0;
                        }
                        PlayFootfall(PSConstants.Footfalls[3 + sizeID, 0], PSConstants.Footfalls[3 + sizeID, 1]);
                        break;
                }
            }

            if (Global.devData.soundEffects.active)
            {
                // Sound is handled only when sound effects are switched on.
                PlayActionSound(animationBlended);
            }
        }

        /// <summary>
        /// True when any flag in the mask is set, so a combined mask such as Attack | Cling means
        /// any of them.
        /// </summary>
        public bool TestActionState(ActionStates action)
        {
            if ((CurrentState.Actions & action) == 0)
                return false;
            return true;
        }

        #region Drawing Code

        /// <summary>
        /// Draws every mesh part with its own effect, using that mesh's bone palette and the
        /// current world. Non-emissive parts get a white emissive colour with alpha 0; emissive
        /// parts go black during Stealth and otherwise take the team colour.
        /// </summary>
        public void DrawAmbient()
        {

            for (int j = 0; j < model.Meshes.Count; ++j)
            {
                Matrix[] palette = animationPlayer.GetPalette(j);
                foreach (AdvancedModelMeshPart mp in model.Meshes[j].MeshParts)
                {
                    mp.Effect.Parameters["MatrixPalette"].SetValue(palette);
                    mp.Effect.Parameters["World"].SetValue(currentWorld);

                    if (!mp.IsEmissive)
                    {
                        mp.Effect.Parameters["EmissiveColor"].SetValue(new Vector4(1, 1, 1, 0));
                    }
                    else if (CurrentState.ActivePowerUp == PowerUpType.Stealth)
                    {
                        mp.Effect.Parameters["EmissiveColor"].SetValue(new Vector4(0, 0, 0, 1));
                    }
                    else
                    {
                        mp.Effect.Parameters["EmissiveColor"].SetValue(colour);
                    }
                    mp.Draw();
                }
            }
        }

        /// <summary>
        /// Draws through one shared skinned effect. Parameters are set for every part, but a part
        /// is only drawn when its IsEmissive matches emissivesOnly, so one call with false and one
        /// with true cover the whole model. Non-emissive parts glow with the scale flash while it
        /// is above 0, and with the charge glow otherwise.
        /// </summary>
        public void BatchDrawAmbient(ref Effect skinnedEffect, bool emissivesOnly)
        {
            skinnedEffect.Parameters["World"].SetValue(currentWorld);
            for (int j = 0; j < model.Meshes.Count; ++j)
            {
                Matrix[] palette = animationPlayer.GetPalette(j);
                skinnedEffect.Parameters["MatrixPalette"].SetValue(palette);
                foreach (AdvancedModelMeshPart mp in model.Meshes[j].MeshParts)
                {
                    EffectParameterManager.SetParameter(ref skinnedEffect, EffectParameterName.Specularity, mp.Specularity);

                    if (!mp.IsEmissive && !emissivesOnly)
                    {
                        if (m_scaleFlash > 0)
                        {
                            if (CurrentState.ActivePowerUp == PowerUpType.Big)
                            {
                                EffectParameterManager.SetParameter(ref skinnedEffect, EffectParameterName.EmissiveColour,
                                    new Vector4(1, 1, 1, m_scaleFlash));
                            }
                            else
                            {
                                EffectParameterManager.SetParameter(ref skinnedEffect, EffectParameterName.EmissiveColour, new Vector4(1, 1, 1, m_scaleFlash));
                            }
                        }
                        else
                        {
                            EffectParameterManager.SetParameter(ref skinnedEffect, EffectParameterName.EmissiveColour,
                                new Vector4(1, 1, 1, m_chargeGlow));
                            if (CurrentState.ActivePowerUp == PowerUpType.Big)
                            {
                                EffectParameterManager.SetParameter(ref skinnedEffect, EffectParameterName.EmissiveColour, new Vector4(1, 1, 1, m_chargeGlow));
                            }
                        }
                    }
                    else if (CurrentState.ActivePowerUp == PowerUpType.Stealth)
                    {
                        EffectParameterManager.SetParameter(ref skinnedEffect, EffectParameterName.EmissiveColour,
                            new Vector4(0, 0, 0, 1));
                    }
                    else
                    {
                        EffectParameterManager.SetParameter(ref skinnedEffect, EffectParameterName.EmissiveColour, colour);
                    }
                    if (emissivesOnly == mp.IsEmissive)
                        mp.DrawPresetSinglePass(ref skinnedEffect);
                }
            }
        }

        /// <summary>
        /// Draws every mesh part with the given shadow effect, using the current world and each
        /// mesh's bone palette.
        /// </summary>
        public void DrawGravityShadow(Effect shadowEffect)
        {
            Matrix lightView;
            lightView = Matrix.CreateLookAt(outerCollisionSphere.actualState.Position - CurrentState.GravityDirection * 10.0f,
                outerCollisionSphere.actualState.Position, CurrentState.Forward);

            Matrix projection;
            projection = Matrix.CreatePerspectiveFieldOfView((float)Math.PI / 2.0f, 1.0f, 1.0f, 200.0f);
            lightView = lightView * projection;

            shadowEffect.Parameters["World"].SetValue(currentWorld);
            for (int j = 0; j < model.Meshes.Count; ++j)
            {
                Matrix[] palette = animationPlayer.GetPalette(j);
                shadowEffect.Parameters["MatrixPalette"].SetValue(palette);
                foreach (AdvancedModelMeshPart mp in model.Meshes[j].MeshParts)
                {
                    mp.DrawPresetSinglePass(ref shadowEffect);
                }
            }
        }

        public void DrawAttachables()
        {
            foreach (Attachable attachable in attachables)
            {
                attachable.Draw();
            }
        }

        /// <summary>
        /// Draws the weapon and hat, plus the powerup hat while Big or DoubleExplosion is active,
        /// which matches the hats that SetActualState positions.
        /// </summary>
        public void BatchDrawAttachables(ref Effect effect, bool emissivesOnly)
        {
            foreach (Attachable attachable in attachables)
            {
                attachable.DrawBatched(ref effect, colour, emissivesOnly);
            }

            if (CurrentState.ActivePowerUp == PowerUpType.Big)
            {
                bigHat.DrawBatched(ref effect, colour, emissivesOnly);
            }
            else if (CurrentState.ActivePowerUp == PowerUpType.DoubleExplosion)
            {
                doubleHat.DrawBatched(ref effect, colour, emissivesOnly);
            }
        }

        public void DrawBoundingSphere(GraphicsDevice device, Effect effect)
        {
            OuterCollisionSphere.Draw(ref device, ref effect, new Vector4(1, 1, 1, 0.5f));
        }

        public void DrawInnerCollision(GraphicsDevice device, Effect effect)
        {
            foreach (CollisionShape shape in collisionShapes)
            {
                shape.Draw(ref device, ref effect, new Vector4(1, 1, 1, 0.5f));
            }
        }

        /// <summary>
        /// Beam transparency follows the detonation charge.
        /// </summary>
        public void DrawDetonationChargeBeams(ref Effect effect)
        {
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha, CurrentState.DetonationChargeAlpha());
            DrawBeams(ref effect);
        }

        /// <summary>
        /// Beam transparency follows the attack charge percentage at this scale.
        /// </summary>
        public void DrawAttackChargeBeams(ref Effect effect)
        {
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha,
                CurrentState.TicksToChargePercentage(CurrentState.ChargeTicks, m_scaleValue));
            DrawBeams(ref effect);
        }

        private void DrawBeams(ref Effect effect)
        {
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.EmissiveColour, colour);
            foreach (Attachable beam in m_beams)
            {
                // Beams are drawn emissive-only at twice the team colour, which brightens them.
                beam.DrawBatched(ref effect, colour * 2.0f, true);
            }
        }

        public void DrawConfusedStars(ref Effect effect)
        {
            m_confusedStars.DrawBatchedNoTexture(ref effect, Vector4.One, false);
        }

        public void DrawExplosion(GraphicsDevice device, ref Effect effect)
        {
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha, CurrentState.ExplosionAlpha());
            bomb.Draw(ref device, ref effect);
        }

        public void DrawBlockShield(GraphicsDevice device, ref Effect effect)
        {
            if (CurrentState.ActivePowerUp == PowerUpType.Big && m_flashTimer < 10.0f)
            {
                EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha, 1.0f);
                blockShield.Draw(ref device, ref effect, colour);
                return;
            }
            if ((CurrentState.Actions & ActionStates.Block) != 0)
            {
                EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha, ShieldCharge);
                blockShield.Draw(ref device, ref effect, colour);
            }
        }

        public Matrix RepulsionWorld;
        public float RepulsionShapeSize;
        /// <summary>
        /// Draws the repulsion ring at its current size and then grows it. Alpha is 1 − size / 5,
        /// so 0.8 at size 1 and 0 at size 5; past 5 it resets and hides. Growth uses the frame time
        /// from ScreenManager and happens inside the draw call, so the ring only advances on frames
        /// where it is drawn.
        /// </summary>
        public void DrawRepulsionFX(ref Effect effect)
        {
            Matrix scale = Matrix.CreateScale(RepulsionShapeSize);
            m_repulsionShape.CurrentWorld = scale * RepulsionWorld;

            EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha, 1 - RepulsionShapeSize / 5.0f);

            m_repulsionShape.DrawBatched(ref effect, Vector4.One, true);

            RepulsionShapeSize += RepulsionRate * ScreenManager.ElapsedTime;
            if (RepulsionShapeSize > 5.0f)
            {
                RepulsionWorld = Matrix.Identity;
                RepulsionShapeSize = 1.0f;
                repulsionVisible = false;
            }
        }

        #endregion

        #region Upgrade Code
        /// <summary>
        /// With the Big powerup, sets the body flash to 0.3 sin(phase) + 0.3, between 0 and 0.6.
        /// The phase advances faster as m_flashTimer grows, so the pulse quickens, and above 29 the
        /// flash is held at 1. The timer gains 1/60 per call up to 30, about 1800 calls, then wraps
        /// to 0; without Big it stays at 0.
        /// </summary>
        public void UpdateDetonationFlash()
        {
            float period = m_flashTimer / 50.0f;
            if(CurrentState.ActivePowerUp == PowerUpType.Big)
            {
                m_scaleFlash = (float)(System.Math.Sin(m_Flasher) * 0.3f + 0.3f);
                m_Flasher += period;
                if (m_flashTimer > 29.0f)
                {
                    m_scaleFlash = 1.0f;
                }
                if (m_flashTimer < 30.0f)
                {
                    m_flashTimer += 1.0f / 60.0f;
                }
                else
                {
                    m_flashTimer = 0f;
                }
            }
            else
            {
                m_flashTimer = 0f;
            }
        }

        /// <summary>
        /// Runs the Big-powerup flash first and then adjusts the value it wrote: +0.15 per call
        /// while growing and −0.1 otherwise, clamped to 0–1. BatchDrawAmbient uses the result as
        /// the body's emissive alpha.
        /// </summary>
        public void UpdateScaleFlash()
        {
            UpdateDetonationFlash();
            if (m_isScaling)
            {
                m_scaleFlash += 0.15f;
            }
            else
            {
                m_scaleFlash -= 0.1f;
            }
            if (m_scaleFlash > 1.0f)
            {
                m_scaleFlash = 1.0f;
            }
            if(m_scaleFlash < 0f)
            {
                m_scaleFlash = 0.0f;
            }
        }

        #endregion

        public void DrawSwordTrail(Camera camera)
        {
        }
    }
}
