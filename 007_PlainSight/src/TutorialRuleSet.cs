/*
 * Runs the game's tutorial as a rule set. At construction the ruleset builds one scripted Task,
 * and each Update drives a TaskManager that steps that Task through its ordered list of SubTasks
 * while DrawUI draws the current subtask's text. Each SubTask moves from Pending to Working to
 * Complete: it shows an intro message, then an instruction while it polls a per-subclass check on
 * player 0, then a closing message. Combat steps read the IsAttacked and IsExploded flags, which
 * SuccessfulAttack and ExplosionCompleted set and the subtasks clear. When the last subtask ends,
 * the Task saves the dev settings and the manager asks the gameplay screen to leave the tutorial,
 * while Update also tints, scales and glows characters and level meshes every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Lidgren.Network;

using FenmeNia.ScreenSystem;
using FenmeNia.Entities.GameEntities;
using FenmeNia.IO;
using FenmeNia;

namespace PlainSight
{
    /// <summary>
    /// Ruleset to be followed while playing in the tutorial
    /// </summary>
    public class TutorialRuleset : IRuleSet
    {
        #region Fields

        /// <summary>
        /// Public so the subtasks' results flow through it. The constructor adds exactly one Task,
        /// so CurrentTask is that Task for the whole tutorial, and DrawUI reads its Text every
        /// frame.
        /// </summary>
        public TaskManager taskManager;
        #region Splash Ruleset Variables

        /// <summary>
        /// Holds one team per player slot. GetTeamID puts each player into the team whose index
        /// equals its own, so every player is alone on a team.
        /// </summary>
        PSTeam[] teams;

        ScoreBoard m_scoreBoard;
        /// <summary>
        /// Only read and written through the NoKilled property in this ruleset.
        /// </summary>
        int m_noKilled;

        // UI
        Vector2 m_textPosition;
        /// <summary>
        /// Rebuilt in every DrawUI call from the current task's text colour.
        /// </summary>
        Color m_textInnerCol;
        /// <summary>
        /// Stays black, but DrawUI copies the inner colour's alpha onto it so the outline fades in
        /// and out together with the text.
        /// </summary>
        Color m_textOuterCol;

        // Tutorial Objectives variables
        /// <summary>
        /// Flag for detonation
        /// </summary>
        public bool IsExploded;
        /// <summary>
        /// Flag for attacks
        /// </summary>
        public bool IsAttacked;
        /// <summary>
        /// Dummy value used to loop through powerups
        /// </summary>
        private byte currentPowerup;

        #endregion
        #endregion

        #region Properties
        public PSTeam[] Teams { get { return teams; } }

        public ScoreBoard ScoreBoard
        {
            get { return m_scoreBoard; }
            set { m_scoreBoard = value; }
        }

        public int NoKilled { get { return m_noKilled; } set { m_noKilled = value; } }

        #endregion

        #region Methods

        /// <summary>
        /// NetManager.Instance.GameInfo must already be set up, because the team count and the
        /// scoring limit are read from it here. Creating the Task loads the tutorial strings and
        /// the input bindings and builds every subtask up front, so the binding names shown in the
        /// instructions are fixed at this point.
        /// </summary>
        public TutorialRuleset()
        {
            m_textInnerCol = Color.White;
            m_textOuterCol = Color.Black;
            //whether the player is in Training mode or Tutorial mode, this ruleset will be used
            currentPowerup = 0;
            // With MaxPlayers of 4, this creates four teams at indices 0 to 3, each starting with
            // a white Vector4.One colour.
            teams = new PSTeam[(int)NetManager.Instance.GameInfo.MaxPlayers];
            for (byte i = 0; i < teams.Length; i++)
            {
                teams[i] = new PSTeam(Vector4.One);
            }

            taskManager = new TaskManager();
            // The Task stays inactive until LoadContent calls Begin, so no subtask runs while the
            // level is still loading.
            taskManager.AddTask(new Task(this));

            // Initialise scoring
            m_scoreBoard = new ScoreBoard();
            // Passes 1 and the game's maximum score to the shared scoring setup that the colour
            // and scale lookups in Update rely on.
            PSScoring.SetupScoring(1, NetManager.Instance.GameInfo.MaxScore);
        }

        /// <summary>
        /// Activates the trigger points, fills the non-player slots with bots and keeps them from
        /// spawning. Later subtasks then release the bots one at a time.
        /// </summary>
        public void LoadContent(ContentManager content)
        {
            // Starts the manager so that the next Update begins ticking the first subtask.
            taskManager.Begin();

            //triggers to be used throughout the tutorial
            foreach (TriggerPoint trigger in Level.Instance.TriggerPoints)
            {
                // Trigger number 7 is activated with 100 and every other trigger with 8. The match
                // is on each trigger's Number, not on its position in the list.
                if (trigger.Number == 7)
                    trigger.Activate(100);
                else
                    trigger.Activate(8);
            }

            // Both loops start at 1, so slot 0, which holds the player whose input and state the
            // subtasks check, is never replaced or changed.
            for (byte i = 1; i < NetManager.Instance.GameInfo.MaxPlayers; i++)
            {
                CurrentGame.GameScreen.Server.AddBot(i, i);
            }
            for (int i = 1; i < NetManager.Instance.GameInfo.MaxPlayers; ++i)
            {
                CurrentGame.GameScreen.Characters[i].IsPlayerControlled = true;
                // Spawn points alternate by slot parity. For example, slots 1, 2 and 3 get spawn
                // indices 1, 0 and 1.
                CurrentGame.GameScreen.Server.Players[i].SpawnIndex = i%2;
                // Keeps each bot out of play until an STPSpawnBot step's Setup sets Spawnable back
                // to true for that slot.
                CurrentGame.GameScreen.Server.Players[i].Spawnable = false;
            }
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Empties each team's member list and then drops the arrays. After this, Update and
        /// GetTeamID would dereference a null teams array, so Unload has to be the last call on the
        /// ruleset.
        /// </summary>
        public void Unload()
        {
            m_scoreBoard = null;
            if (teams != null)
            {
                for (byte i = 0; i < teams.Length; ++i)
                {
                    teams[i].TeamMembers.Clear();
                    teams[i] = null;
                }
                teams = null;
            }
        }

        public void PlayerJoined(byte playerIndex)
        {
        }

        public void PlayerQuit(byte playerIndex)
        {
        }

        public void ServerChangeTeam(byte playerIndex)
        {
        }

        public void ClientChangeTeam(byte playerIndex)
        {
        }

        public void ReadRuleUpdate(NetBuffer message)
        {
        }

        /// <summary>
        /// Advances the tutorial first, then eases every team member's colour and size toward a
        /// target that depends on stealth or score, and finally updates the level glow.
        /// </summary>
        public void Update(float elapsedTime)
        {
            taskManager.Update();

            // update team score colour
            for (byte i = 0; i < teams.Length; ++i)
            {
                for (byte j = 0; j < teams[i].TeamMembers.Count; ++j)
                {
                    Vector4 col;
                    float scale;

                    // A character with stealth active fades toward the all-zero colour and half
                    // scale, whatever its score.
                    if (CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].CurrentState.ActivePowerUp == PowerUpType.Stealth)
                    {
                        col = Vector4.Zero;
                        scale = 0.5f;
                    }
                    else
                    {
                        // In free-for-all, the colour follows the character's unbanked score. In
                        // team play, it follows the team's colour.
                        if (!NetManager.Instance.GameInfo.TeamPlay)
                        {
                            col = PSScoring.GetColor(CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].CurrentState.UnbankedScore);
                        }
                        else
                        {
                            col = teams[i].TeamColour;
                        }
                        scale = PSScoring.GetScale(CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].CurrentState.UnbankedScore);
                    }

                    if (CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Colour != col)
                    {
                        // Lerp uses the frame time as its amount, so the colour closes that share
                        // of the remaining gap each frame. For example, an elapsedTime of 0.016
                        // moves it 1.6% of the way, which eases the change rather than snapping
                        // it.
                        CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Colour = Vector4.Lerp(CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Colour, col, elapsedTime);
                    }
                    if (CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Scale != scale)
                    {
                        CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].UpdateScale(scale, elapsedTime);
                    }
                    // Runs every frame, even when the scale already matches the target.
                    CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].UpdateScaleFlash();
                }
            }

            // Runs after the recolouring so the glow applied to meshes uses this frame's character
            // colours.
            UpdateGlowingMeshes(elapsedTime);
        }

        /// <summary>
        /// Gives each player its own team: it adds the player to the team at its own index and
        /// returns that index as the team ID. playerID must be below the team count set in the
        /// constructor.
        /// </summary>
        public byte GetTeamID(byte playerID)
        {
            teams[playerID].AddMember(playerID);
            return playerID;
        }

        /// <summary>
        /// Update and fade level meshes that glow
        /// </summary>
        public void UpdateGlowingMeshes(float elapsedTime)
        {
            // The first pass lights the mesh part each character is touching in that character's
            // colour. The value -1 means no contact, and indices past the end of MeshParts are
            // skipped.
            for (byte i = 0; i < CurrentGame.GameScreen.Characters.Length; ++i)
            {
                if (CurrentGame.GameScreen.Characters[i].contactMeshPart != -1 && CurrentGame.GameScreen.Characters[i].contactMeshPart < Level.Instance.MeshPartOctree.MeshParts.Length)
                {
                    Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[i].contactMeshPart].ApplyGlow(CurrentGame.GameScreen.Characters[i].Colour);
                }
            }

            // The second pass runs after the glow has been applied, so every mesh part, touched or
            // not, advances its glow fade once per frame.
            for (int i = 0; i < Level.Instance.MeshPartOctree.MeshParts.Length; i++)
            {
                Level.Instance.MeshPartOctree.MeshParts[i].UpdateGlow(elapsedTime);
            }
        }

        /// <summary>
        /// Awards the attacker, knocks a surviving victim along the attack direction and raises
        /// IsAttacked, which STCAttack and STCAttackMultiple read.
        /// </summary>
        public void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim)
        {
            attacker.AttackSuccess(victim, 1, true);    //give scorebonus
            PSCharacterState state = victim.StateStack.PeekState();
            // Knockback only applies when the victim's top state does not carry the Dead flag.
            if ((state.Actions & ActionStates.Dead) == 0)
            {
                // Example: an attacker velocity of (3, 0, 4) normalises to (0.6, 0, 0.8). With the
                // attacker scaled to 2, the victim's new velocity is (1.2, 0, 1.6), so bigger
                // attackers knock harder.
                victim.SetVelocity(Global.SafeNormalise(attacker.CurrentFrameState.Velocity) * attacker.Character.Scale); //go in the direction of the attack
                victim.SetActive(ActionStates.Jump);
            }
            // Set whether or not the victim died, so any landed hit counts for the attack steps.
            IsAttacked = true;
        }

        /// <summary>
        /// Records each victim once per detonation and kills it on its first contact with the
        /// blast. It returns true only on that first contact, so the caller's counter and the
        /// victim list agree, and repeated overlaps with the same victim neither count again nor
        /// call Die again.
        /// </summary>
        public bool ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim)
        {
            //add victim if not already added and kill it
            if (!detonator.DetonationVictims.Contains(victim))
            {
                detonator.DetonationVictims.Add(victim);
                victim.Die();

                return true;    //increment counter
            }
            return false;       //don't increment counter
        }

        public void ExplosionCompleted(PSServerCharacter detonator)
        {
            // The banked score is written to the state on top of the detonator's stack, while the
            // unbanked amount is read from its current frame state.
            PSCharacterState state = detonator.StateStack.PeekState();

            // The multiplier is the number of victims plus one. For example, an unbanked score of
            // 3 with two victims banks 3 × 3 = 9, and a blast with no victims banks the unbanked
            // score once.
            float updateScore = detonator.DetonationVictims.Count + 1;
            float newScore = detonator.CurrentFrameState.UnbankedScore * updateScore;

            // add score to banked score
            state.BankedScore += newScore;
            // Unbanked score starts again at 1 after banking.
            state.UnbankedScore = 1;
            //clear list of character victims
            detonator.DetonationVictims.Clear();
            //reset multiplier
            detonator.DetonationScore = 0;
            detonator.Die();
            // Signals STCDetonate that a detonation has finished.
            IsExploded = true;
        }

        public bool IsGameLeader(byte playerID, byte teamID)
        {
            // No player ever leads a game or round in the tutorial.
            return false;
        }

        public bool IsRoundLeader(byte playerID, byte teamID)
        {
            return false;
        }

        public void PickUpPowerup(byte playerID, byte powerUpID)
        {
            // The server is told which pickup was taken, but the power-up type given out ignores
            // it and follows a fixed rotation instead.
            CurrentGame.GameScreen.Server.PickupPowerup(playerID, powerUpID, (PowerUpType)currentPowerup);
            // Cycles the type through 0 to 6. After type 6, the next pickup gives type 0 again.
            currentPowerup = (byte)((currentPowerup + 1) % 7);
        }

        /// <summary>
        /// Positions the current task text by its alignment, draws a padded box behind it and draws
        /// the outlined string, all faded by the text colour's alpha.
        /// </summary>
        public void DrawUI()
        {
            switch (taskManager.CurrentTask.Text.Alignment)
            {
                case UILayer.TextAlignment.Top:
                    // Centres horizontally and sits near the top. For example, on a 1280 by 720
                    // screen with text 400 wide, the position is (440, 14.4).
                    m_textPosition = new Vector2(ScreenManager.ScreenWidth / 2 - ScreenManager.TitleFont.MeasureString(taskManager.CurrentTask.Text.Body).X / 2, ScreenManager.ScreenHeight * 0.02f);
                    break;
                case UILayer.TextAlignment.Middle:
                    // Middle alignment places the text at 35% of the screen height, which is 252
                    // on a 720-high screen.
                    m_textPosition = new Vector2(ScreenManager.ScreenWidth / 2 - ScreenManager.TitleFont.MeasureString(taskManager.CurrentTask.Text.Body).X / 2, ScreenManager.ScreenHeight * 0.35f);
                    break;
                case UILayer.TextAlignment.Bottom:
                    // Bottom alignment places the text at 70% of the screen height, which is 504
                    // on a 720-high screen. For any other alignment value, the previous position
                    // is reused.
                    m_textPosition = new Vector2(ScreenManager.ScreenWidth / 2 - ScreenManager.TitleFont.MeasureString(taskManager.CurrentTask.Text.Body).X / 2, ScreenManager.ScreenHeight * 0.70f);
                    break;
            }

            // The box starts 10 pixels left of and 8 pixels above the text, and is 20 pixels wider
            // and 10 pixels taller than the measured string. Its opacity is the text colour's W
            // component, so the box fades with the text.
            ScreenManager.DrawMessageBox(new Rectangle((int)m_textPosition.X - 10, (int)m_textPosition.Y - 8, (int)ScreenManager.TitleFont.MeasureString(taskManager.CurrentTask.Text.Body).X + 20, (int)ScreenManager.TitleFont.MeasureString(taskManager.CurrentTask.Text.Body).Y + 10), taskManager.CurrentTask.Text.Colour.W);
            m_textInnerCol = new Color(taskManager.CurrentTask.Text.Colour);
            // Copies only the alpha, so the outline stays black while fading in step with the
            // inner colour.
            m_textOuterCol.A = m_textInnerCol.A;
            ScreenManager.DrawOutlinedString(ScreenManager.TitleFont, taskManager.CurrentTask.Text.Body, m_textPosition, m_textInnerCol, m_textOuterCol);
        }

        /// <summary>
        /// Method only applies to quick match game mode. TRAINING MODE DOESN'T USE THIS!!
        /// </summary>
        public bool AllowPerks { get { return false; } }

        /// <summary>
        /// Method only applies to quick match game mode. TRAINING MODE DOESN'T USE THIS!!
        /// </summary>
        public bool AreCharacterPerksDisabled(byte playerID)
        {
            // Perks are reported as disabled for every player.
            return true;
        }

        /// <summary>
        /// general method for implementing triggers
        /// </summary>
        public bool PlayerTriggerHit(int triggerNo)
        {
            // Returns true only when player 0 is among the characters that have triggered this
            // point. triggerNo is used directly as a list position, so it must be a valid index
            // into TriggerPoints.
            if (Level.Instance.TriggerPoints[triggerNo].CharactersTriggeredBy.Contains((byte)0))
            {
                return true;
            }
            return false;
        }

        public void SpecialCollision(PSCharacter player)
        {
        }

        /// <summary>
        /// Nothing for now
        /// </summary>
        public void DrawObjects(ref Effect effect)
        {

        }

        #endregion
    }

    /// <summary>
    /// Holds the tutorial's tasks and relays the current task's result to the gameplay screen.
    /// Nothing advances until Begin has been called.
    /// </summary>
    public class TaskManager
    {
        List<Task> tasks;
        private Task currentTask;

        bool active;

        public Task CurrentTask { get { return currentTask; } }

        public TaskManager()
        {
            tasks = new List<Task>();
        }

        public void AddTask(Task task)
        {
            tasks.Add(task);
            // Resets to the first task on every add, so the current task is always the first one
            // added.
            currentTask = tasks[0];
        }

        public void Begin()
        {
            active = true;
        }

        public void Update()
        {
            // Before LoadContent calls Begin, updates are ignored entirely.
            if (!active) return;

            // Task.Update returns 0 while in progress or just after advancing, 1 once the last
            // subtask is finished, and -1 when it is not working. The value -1 matches no case and
            // is ignored.
            switch (currentTask.Update())
            {
                case 0: //Keep working on current task
                    break;
                case 1: //Task manager is complete
                    // Setting this flag asks the gameplay screen to leave the tutorial.
                    GameplayScreen.Instance.QuitTutorial = true;
                    break;
                case 2: //Ready to move on to next task
                    break;
            }
        }
    }

    /// <summary>
    /// Builds the fixed sequence of tutorial steps and moves through it one subtask at a time,
    /// copying the active subtask's text into its own Text for DrawUI.
    /// </summary>
    public class Task
    {
        public enum TState
        {
            Pending, Working, Complete,
        }
        List<SubTask> subTasks;
        private SubTask currSubTask;

        public string Name { get; set; }
        public TState State { get; set; }
        public TaskText Text { get; set; }

        public Task(TutorialRuleset tutorial) //tutorial mode
        {
            subTasks = new List<SubTask>();
            State = TState.Pending;

            #region State Setup
            // Set to Working right away, because Update only drives subtasks in the Working state.
            State = TState.Working;

            Name = "";

            // All on-screen wording comes from this file and is looked up by key.
            BEText tutText = new BEText("tutorial.txt");
            Text = new TaskText(false);                     //false means that the text will be light coloured not enlarged.
            #region installing subtask objects
            int objectNum = 1;  //count of tutorial objectives

            AddSubTask(new STPrimer(tutorial, tutText["TUT_01"]));

            #region Move/InputEmpty
            string forward = "";
            string backward = "";
            string left = "";
            string right = "";
            // An input named "None" for MoveForward makes the move step use the fallback string
            // instead of key names. Otherwise the four bound names are appended, each followed by
            // ", ". For example, bindings named W, S, A and D add "W, S, A, D, ".
            if (Global.config.m_inputMap.GetInputName("MoveForward") == "None")
            {
                forward = tutText["TUT_02"];
            }
            else
            {
                objectNum++;
                forward = Global.config.m_inputMap.GetInputName("MoveForward") + ", ";
                backward = Global.config.m_inputMap.GetInputName("MoveBackward") + ", ";
                left = Global.config.m_inputMap.GetInputName("MoveLeft") + ", ";
                right = Global.config.m_inputMap.GetInputName("MoveRight") + ", ";
            }
            // The list order defines the step positions: 0 is the first primer, 1 is move, 2 is
            // jump, and 5 is dash charge.
            AddSubTask(new STMove(tutorial, tutText["TUT_03"] + forward + backward + left + right, tutText["TUT_04"], "", false, false));
            #endregion

            AddSubTask(new STJump(tutorial, tutText["TUT_05"], tutText["TUT_06"] + Global.config.m_inputMap.GetInputName("Jump") + " " + tutText["TUT_07"], "", false, false));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_08"]));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_09"]));
            AddSubTask(new STDashCharge(tutorial, tutText["TUT_10"], "", tutText["TUT_11"], false, false));
            // Positions 6 and 7 release bot 2 and then bot 1. The first of these shows no intro
            // text.
            AddSubTask(new STPSpawnBot(tutorial, "", (byte)2));
            AddSubTask(new STPSpawnBot(tutorial, tutText["TUT_12"], (byte)1));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_13"]));
            AddSubTask(new STCAttack(tutorial, tutText["TUT_14"], tutText["TUT_15"], tutText["TUT_16"], false, false, 1));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_17"]));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_18"]));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_19"]));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_20"]));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_21"]));
            // The instruction is built as the shared prefix string, then the Detonate binding
            // name, then the closing string. Position 15 is the last action step, and the two
            // final primers follow it.
            AddSubTask(new STCDetonate(tutorial, tutText["TUT_22"], tutText["TUT_06"] + Global.config.m_inputMap.GetInputName("Detonate") + tutText["TUT_23"], tutText["TUT_24"], false, false, 1));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_25"]));
            AddSubTask(new STPrimer(tutorial, tutText["TUT_26"]));

            #endregion

            // Starts at the first step. The list must not be empty at this point.
            currSubTask = subTasks[0];
            #endregion
        }

        /// <summary>
        /// This trigger event moves you to the the second half of the tutorial
        /// by delaying bot spawn until the player wills it..
        /// </summary>
        private void SkipToHalfway(object sender, TriggerArgs args)
        {
            // Position 8 is the primer that comes right after both bot-spawn steps. Adding or
            // removing subtasks earlier in the constructor shifts where this jump lands.
            currSubTask = subTasks[8];
        }

        /// <summary>
        /// This trigger event moves you to the combat portion of the tutorial
        /// </summary>
        private void SkipToCombat(object sender, TriggerArgs args)
        {
            // Position 12 is the third primer after the attack step. It depends on the list order
            // in the same way as the halfway jump.
            currSubTask = subTasks[12];
        }

        protected void AddSubTask(SubTask subTask)
        {
            subTasks.Add(subTask);
        }

        public int Update()
        {
            switch (State)
            {
                case TState.Working:
                    return Working();
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Advances to the next subtask when the current one reports a value above 0. It returns 1
        /// only when that subtask was the last in the list.
        /// </summary>
        protected virtual int Working()
        {
            // With no current subtask, it reports -1, which the manager ignores.
            if (currSubTask == null) return -1;

            int taskCompletion = 0;
            if (currSubTask.Update() > 0)
            {
                // The next subtask is found by its position in the list. Each subtask's own state
                // is kept, so one that is revisited resumes where it stopped.
                if (subTasks.IndexOf(currSubTask) + 1 < subTasks.Count)
                {
                    currSubTask = subTasks[subTasks.IndexOf(currSubTask) + 1];
                    taskCompletion = 0; //on to next subtask 
                }
                else
                {
                    //reset training booleans
                    Global.devData.firstGame = false;
                    // On the frame the final step finishes, the first-game flag is cleared and the
                    // settings are written out before the manager is told to quit.
                    DevMenuState.SaveVariables();   //save the actual config file...
                    taskCompletion = 1;
                }
            }

            // Copied on every call, including the frame it advances, so DrawUI shows the new
            // subtask's text at once.
            Text = currSubTask.Text;

            return taskCompletion;
        }
    }

    /// <summary>
    /// A base step that shows three messages in turn (intro, instruction, completion) and checks a
    /// success condition every frame. Subclasses supply that condition and any one-off Setup.
    /// </summary>
    public class SubTask
    {
        #region TaskState
        public enum TState
        {
            Pending, Working, Complete,
        }
        #endregion

        #region fields
        protected TutorialRuleset tutorial;
        private string pending;
        private string working;
        private string complete;
        /// <summary>
        /// Latched: once set it never clears, so the SubTaskAccomplished hook fires only once.
        /// </summary>
        private bool subTaskAccomplished;

        /// <summary>
        /// Set by the base Setup on the first Pending frame. Success checks that test it ignore
        /// anything the player does before the step has started.
        /// </summary>
        protected bool setupFlag = false;
        /// <summary>
        /// When true, Jump or Attack by player 0 dismisses the intro text early. inputComplete does
        /// the same for the completion text.
        /// </summary>
        protected bool inputPending;
        protected bool inputComplete;
        /// <summary>
        /// Accumulates ScreenManager.ElapsedTime while the intro or completion text is shown, and
        /// is reset whenever the state changes.
        /// </summary>
        protected float displayTimer;
        protected float displayElapsed;
        #endregion

        public string Name { get; set; }
        public TaskText Text { get; set; }
        public TState State { get; set; }

        public SubTask(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete)
        {
            Text = new TaskText(true);
            State = TState.Pending;

            State = TState.Pending;
            subTaskAccomplished = false;

            this.pending = pending;
            this.working = working;
            this.complete = complete;

            this.tutorial = tutorial;
            this.inputPending = inputPending;
            this.inputComplete = inputComplete;
            displayTimer = 0;
            // Text is dismissed automatically once the timer passes 5 units of
            // ScreenManager.ElapsedTime.
            displayElapsed = 5;
        }

        public int Update()
        {
            // The check is polled in every state, including Pending, so a condition met during the
            // intro is still caught.
            if (!subTaskAccomplished && IsSubTaskAccomplished())
            {
                subTaskAccomplished = true;
                SubTaskAccomplished();
            }

            switch (State)
            {
                case TState.Pending:
                    return Pending();
                case TState.Working:
                    return Working();
                case TState.Complete:
                    return Complete();
                default:
                    return -1;
            }
        }

        #region Virtual methods

        /// <summary>
        /// Shows the intro text, centred, and runs Setup once. When the text has faded fully off,
        /// it moves to Working.
        /// </summary>
        protected virtual int Pending()
        {
            // If the goal was already met, Working is skipped and the step goes straight to
            // Complete. Setup is then not reached in this method.
            if (subTaskAccomplished)
            {
                displayTimer = 0;
                State = TState.Complete;
                return 0;
            }

            Text.Body = pending;
            Text.Alignment = UILayer.TextAlignment.Middle;
            Text.Enter();
            Text.Update();

            // For example, with frames of 0.016 units, the automatic exit comes after about 313
            // frames.
            displayTimer += ScreenManager.ElapsedTime;
            if (!setupFlag)
            {
                Setup();
            }
            if (!inputPending)
            {
                if (displayTimer > displayElapsed) Text.Exit();
            }
            else if (InputState.TestActionDown("Jump", (byte)0) || InputState.TestActionDown("Attack", (byte)0) || displayTimer > displayElapsed)
            {
                Text.Exit();
            }

            // The state changes only once the text has fully faded off, so the next message never
            // overlaps it.
            if (Text.State == TaskText.TTState.Off)
            {
                displayTimer = 0;
                State = TState.Working;
            }

            return 0;
        }

        /// <summary>
        /// Shows the instruction at the bottom until the goal is met. There is no timer here, so
        /// the step can wait indefinitely.
        /// </summary>
        protected virtual int Working()
        {
            Text.Body = working;
            Text.Alignment = UILayer.TextAlignment.Bottom;
            Text.Enter();
            Text.Update();
            // Once the goal is met, text in the Normal state is highlighted. The step moves to
            // Complete only after the text state reaches Off.
            if (Text.State == TaskText.TTState.Normal && subTaskAccomplished) Text.Highlight();

            if (Text.State == TaskText.TTState.Off && subTaskAccomplished)
            {
                displayTimer = 0;
                State = TState.Complete;
            }

            return 0;
        }

        /// <summary>
        /// Works like Pending, but returns 1 once the completion text is off. That return is what
        /// makes the Task advance.
        /// </summary>
        protected virtual int Complete()
        {
            Text.Body = complete;
            Text.Alignment = UILayer.TextAlignment.Middle;
            Text.Enter();
            Text.Update();

            displayTimer += ScreenManager.ElapsedTime;
            if (!inputComplete)
            {
                if (displayTimer > displayElapsed) Text.Exit();
            }
            else if ((InputState.TestActionDown("Jump", (byte)0)) || (InputState.TestActionDown("Attack", (byte)0)) || displayTimer > displayElapsed)
            {
                Text.Exit();
            }

            if (Text.State == TaskText.TTState.Off)
            {
                displayTimer = 0;
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Plays the selection cue, if sound effects are on, the one time the goal is first met.
        /// </summary>
        protected virtual void SubTaskAccomplished()
        {
            if (Global.devData.soundEffects.active)
            {
                ScreenManager.soundBank.PlayCue("fe_select");
            }

        }

        protected virtual void Setup()
        {
            setupFlag = true;
        }

        /// <summary>
        /// The base condition is never met, so a plain SubTask stays in Working after its intro.
        /// </summary>
        protected virtual bool IsSubTaskAccomplished() { return false; }

        #endregion
    }

    /// <summary>
    /// A message-only step. While player 0 is dead or detonating, the intro is held without
    /// advancing its timer, and the step ends as soon as the intro text has gone, without showing
    /// completion text.
    /// </summary>
    public class STPrimer : SubTask
    {
        public STPrimer(TutorialRuleset tutorial, string pending) : base(tutorial, pending, "", "", false, true) { }

        protected override void Setup()
        {
            base.Setup();
        }
        protected override int Pending()
        {
            PSCharacterState state = CurrentGame.GameScreen.Characters[0].CurrentState;
            // Returning early skips base.Pending, so the timer, Setup and text updates all wait
            // until player 0 is back in play.
            if ((state.Actions & (ActionStates.Dead | ActionStates.Detonate)) != 0)
                return 0;
            else
                return base.Pending();
        }
        protected override int Working()
        {
            // The step finishes the moment Working is reached, so the empty completion text is
            // never displayed.
            State = TState.Complete;
            return 1;
        }
    }

    #region Subtasks

    /// <summary>
    /// A primer that, when started, lets the given bot slot spawn, undoing the Spawnable = false
    /// set in LoadContent. botID must be a valid index into Players.
    /// </summary>
    public class STPSpawnBot : STPrimer
    {
        byte botID;
        public STPSpawnBot(TutorialRuleset tutorial, string pending, byte botID) : base(tutorial, pending) { this.botID = botID; }

        protected override void Setup()
        {
            base.Setup();
            CurrentGame.GameScreen.Server.Players[botID].Spawnable = true;
        }
    }

    /// <summary>
    /// A primer that moves player 0 to the given spawn point.
    /// </summary>
    public class STPChangeSpawn : STPrimer
    {
        int spawnIndex;
        public STPChangeSpawn(TutorialRuleset tutorial, string pending, int spawnNo) : base(tutorial, pending) { spawnIndex = spawnNo; }

        protected override void Setup()
        {
            base.Setup();
            CurrentGame.GameScreen.Server.Players[0].SpawnIndex = spawnIndex;
        }

        protected override bool IsSubTaskAccomplished()
        {
            // Returns true on the first poll, so Pending jumps straight to Complete before Setup
            // could run. The spawn index is therefore applied here as well.
            CurrentGame.GameScreen.Server.Players[0].SpawnIndex = spawnIndex;
            return true;
        }
    }

    /// <summary>
    /// A step that shows a trigger point while it is active and hides it again once player 0 has
    /// touched it.
    /// </summary>
    public class STTrigger : SubTask
    {
        protected int triggerNo;
        public STTrigger(TutorialRuleset tutorial, string pending, string working, string complete, int triggerNo, bool checkForInputWhenPending, bool checkForInputWhenComplete)
            : base(tutorial, pending, working, complete, checkForInputWhenPending, checkForInputWhenComplete)
        {
            this.triggerNo = triggerNo;
        }

        /// <summary>
        /// The trigger is made visible before the base Setup records that the step has started.
        /// </summary>
        protected override void Setup()
        {
            Level.Instance.TriggerPoints[triggerNo].Visible = true;
            base.Setup();
        }

        protected override bool IsSubTaskAccomplished()
        {
            if (tutorial.PlayerTriggerHit(triggerNo)) return true;
            return false;
        }

        protected override void SubTaskAccomplished()
        {
            // Hidden at the moment of success, before the completion text appears.
            Level.Instance.TriggerPoints[triggerNo].Visible = false;
            base.SubTaskAccomplished();
        }
    }

    /// <summary>
    /// Succeeds once player 0 has moved in all four directions at some point, not necessarily at
    /// the same time.
    /// </summary>
    public class STMove : SubTask
    {
        bool m_movedForward;
        bool m_movedRight;
        bool m_movedBack;
        bool m_movedLeft;

        public STMove(TutorialRuleset tutorial, string pending, string working, string complete, bool checkForInputWhenPending, bool checkForInputWhenComplete)
            : base(tutorial, pending, working, complete, checkForInputWhenPending, checkForInputWhenComplete)
        {
            m_movedForward = false;
            m_movedRight = false;
            m_movedBack = false;
            m_movedLeft = false;
        }

        protected override void Setup()
        {
            base.Setup();
        }

        /// <summary>
        /// Each direction is latched separately, and there is no setupFlag check, so movement made
        /// while the intro text is showing also counts. For example, one frame of forward-right
        /// followed by one frame of back-left is enough.
        /// </summary>
        protected override bool IsSubTaskAccomplished()
        {
            PSCharacterState state = CurrentGame.GameScreen.Characters[0].CurrentState;
            if (state.MovementInput.X > 0)
            {
                m_movedRight = true;
            }
            else if (state.MovementInput.X < 0)
            {
                m_movedLeft = true;
            }

            if (state.MovementInput.Y > 0)
            {
                m_movedForward = true;
            }
            else if (state.MovementInput.Y < 0)
            {
                m_movedBack = true;
            }
            return (m_movedForward && m_movedRight && m_movedBack && m_movedLeft);
        }
    }

    public class STCameraMove : SubTask
    {
        float cameraMoved;

        public STCameraMove(TutorialRuleset tutorial, string pending, string working, string complete, bool checkForInputWhenPending, bool checkForInputWhenComplete)
            : base(tutorial, pending, working, complete, checkForInputWhenPending, checkForInputWhenComplete)
        {
        }

        protected override void Setup()
        {
            base.Setup();
        }

        protected override bool IsSubTaskAccomplished()
        {
            // The threshold is 200 × 10 = 2000.
            if (cameraMoved > 200 * 10) return true;
            return false;
        }
    }

    public class STCameraZoom : SubTask
    {
        protected string zmInOrOut;
        protected int zmInVal;
        protected int zmOutVal;

        public STCameraZoom(TutorialRuleset tutorial, string pending, string working, string complete, bool checkForInputWhenPending, bool checkForInputWhenComplete, string zmInOrOut, int zmInVal, int zmOutVal)
            : base(tutorial, pending, working, complete, checkForInputWhenPending, checkForInputWhenComplete)
        {
            this.zmInOrOut = zmInOrOut;
            this.zmInVal = zmInVal;
            this.zmOutVal = zmOutVal;
        }

        protected override void Setup()
        {
            base.Setup();
        }

        protected override bool IsSubTaskAccomplished()
        {
            base.IsSubTaskAccomplished();
            switch (zmInOrOut)
            {
                case "in":
                    {
                        break;
                    }
                case "out":
                    {
                        break;
                    }
            }
            return false;
        }
    }

    /// <summary>
    /// Base for combat steps. It stores a spawn position and, after the base Setup, runs its own
    /// spawn step.
    /// </summary>
    public abstract class STCombat : SubTask
    {
        int spawnPosition;
        public STCombat(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete, int spawnPosition)
            : base(tutorial, pending, working, complete, inputPending, inputComplete)
        {
            this.spawnPosition = spawnPosition;
            this.tutorial = tutorial;
        }

        protected override void Setup()
        {
            base.Setup();
            SpawnChar();
        }

        private void SpawnChar()
        {
        }
    }

    public class STJump : SubTask
    {
        public STJump(TutorialRuleset tutorial, string pending, string working, string complete, bool checkForInputWhenPending, bool checkForInputWhenComplete)
            : base(tutorial, pending, working, complete, checkForInputWhenPending, checkForInputWhenComplete)
        {
        }

        protected override void Setup()
        {
            base.Setup();
        }

        /// <summary>
        /// Any frame in which player 0's actions include Jump counts. This includes the intro, in
        /// which case the instruction stage is skipped.
        /// </summary>
        protected override bool IsSubTaskAccomplished()
        {
            PSCharacterState state = CurrentGame.GameScreen.Characters[0].CurrentState;
            if ((state.Actions & ActionStates.Jump) == ActionStates.Jump) return true;
            return false;
        }
    }

    /// <summary>
    /// Counts distinct dashes by player 0 with a three-state cycle, so a dash held across many
    /// frames counts once.
    /// </summary>
    public class STDash : SubTask
    {
        protected int dashCounter;
        DashCycle dashState;
        private enum DashCycle
        {
            EnterDash,
            OnDash,
            OnIdle
        }
        public STDash(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete)
            : base(tutorial, pending, working, complete, inputPending, inputComplete)
        {
            dashState = DashCycle.EnterDash;
            dashState = DashCycle.OnIdle;
        }

        protected override bool IsSubTaskAccomplished()
        {
            // Dashes only count after the step has started.
            if (setupFlag)
            {
                // On the poll after the fifth dash is counted, every non-player character is sent
                // to spawn point 0 and activated, and the step succeeds.
                if (dashCounter >= 5)
                {
                    for (int i = 1; i < NetManager.Instance.GameInfo.MaxPlayers; i++)
                    {
                        GameplayScreen.Instance.Characters[i].spawnIndex = 0;
                        GameplayScreen.Instance.Characters[i].IsActive = true;
                    }
                    return true;
                }
                else
                {
                    switch (dashState)
                    {
                        case DashCycle.OnDash:
                            if (!GameplayScreen.Instance.Characters[0].TestActionState(ActionStates.Dash))
                                dashState = DashCycle.OnIdle;
                            break;
                        // The counting state lasts a single poll: it counts the dash, plays the
                        // cue and then waits in OnDash until the dash ends.
                        case DashCycle.EnterDash:
                            if (Global.devData.soundEffects.active)
                            {
                                ScreenManager.soundBank.PlayCue("fe_select");
                            }
                            dashCounter++;
                            dashState = DashCycle.OnDash;
                            break;
                        case DashCycle.OnIdle:
                            if (GameplayScreen.Instance.Characters[0].TestActionState(ActionStates.Dash))
                            {
                                dashState = DashCycle.EnterDash;
                            }
                            break;
                    }
                }
            }

            return false;
        }
    }

    public class STDashCharge : SubTask
    {
        public STDashCharge(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete)
            : base(tutorial, pending, working, complete, inputPending, inputComplete)
        {
        }

        protected override bool IsSubTaskAccomplished()
        {
            // Reads player 0's charge time from the server's frame state.
            if (setupFlag && CurrentGame.GameScreen.Server.Players[0].CurrentFrameState.ChargeTicks >= 120) //2 seconds
            {
                return true;
            }
            return false;
        }
    }

    public class STBlock : SubTask
    {
        public STBlock(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete)
            : base(tutorial, pending, working, complete, inputPending, inputComplete)
        {
        }

        protected override bool IsSubTaskAccomplished()
        {
            // The check uses equality, so success is registered only on a poll that sees
            // BlockTicks at exactly 60 while blocking.
            if (setupFlag && CurrentGame.GameScreen.Characters[0].CurrentState.IsActive(ActionStates.Block) && CurrentGame.GameScreen.Characters[0].CurrentState.BlockTicks == 60)
            {
                return true;
            }
            return false;
        }
    }

    public class STCDetonate : STCombat
    {
        public STCDetonate(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete, int spawnPosition)
            : base(tutorial, pending, working, complete, inputPending, inputComplete, spawnPosition)
        {
        }

        protected override void Setup()
        {
            base.Setup();
            // Clears any earlier detonation so that only one made during this step counts.
            tutorial.IsExploded = false;
        }

        protected override bool IsSubTaskAccomplished()
        {
            if (setupFlag && tutorial.IsExploded)
            {
                // The flag is consumed when read, so a single explosion satisfies only one check.
                tutorial.IsExploded = false;
                return true;
            }
            return false;
        }
    }

    public class STCAttack : STCombat
    {
        public STCAttack(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete, int spawnPosition)
            : base(tutorial, pending, working, complete, inputPending, inputComplete, spawnPosition)
        {
        }

        protected override void Setup()
        {
            base.Setup();
            // Clears hits made before this step so that only a new attack counts.
            tutorial.IsAttacked = false;
        }

        protected override bool IsSubTaskAccomplished()
        {
            if (setupFlag && tutorial.IsAttacked)
            {
                // Consumed when read, so each landed hit is used once.
                tutorial.IsAttacked = false;
                return true;
            }
            return false;
        }
    }

    public class STCAttackMultiple : STCombat
    {
        private int deathToll;
        public STCAttackMultiple(TutorialRuleset tutorial, string pending, string working, string complete, bool inputPending, bool inputComplete, int spawnPosition)
            : base(tutorial, pending, working, complete, inputPending, inputComplete, spawnPosition)
        {
        }

        protected override void Setup()
        {
            base.Setup();
            tutorial.IsAttacked = false;
        }

        /// <summary>
        /// Needs five separate observations of the attack flag. Because the flag is a bool, several
        /// hits landing between two polls count as one.
        /// </summary>
        protected override bool IsSubTaskAccomplished()
        {
            if (setupFlag && tutorial.IsAttacked)
            {
                deathToll++;
                tutorial.IsAttacked = false;

                // deathToll goes 1, 2, 3, 4, 5, and the step succeeds on the fifth observed hit.
                if (deathToll > 4)
                {
                    return true;
                }
            }
            return false;
        }
    }

    #endregion
}
