/*
 * Runs the server side of a match with no local player and no chat. LoadContent fills one
 * character slot per maximum player from the "default" character. It then loads the first listed
 * map and the configured rule set, starts hosting and adds bots through a PSServer. Each Update
 * replays every occupied slot's newest queued state onto its character, then advances the server
 * and the rule set. ChangeRules runs after ChangeMap because its CTF case writes to the Level that
 * ChangeMap loads.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using FenmeNia;
using FenmeNia.Entities;
using FenmeNia.ScreenSystem;
using PlainSight.Network;
using FenmeNia.Entities.GameEntities;
using PlainSight;
using Lidgren.Network;

namespace PlainSightServer
{
    public sealed partial class DedicatedServer : IPSGameScreen
	{
		/// <summary>
		/// Indexed by player slot, the same indexing as m_server.Players; Update pairs entry i of
		/// each array, and the objects are reused across map changes.
		/// </summary>
		PSCharacter[] m_characters;
		PSServer m_server;

        IRuleSet m_ruleSet;
        public IRuleSet RuleSet { get { return m_ruleSet; } }

        public ChatManager Chat { get { return null; } }
		public bool IsDedicatedServer { get { return true; } }
		public GameRoundStatus CurrentRoundStatus { get; set; }
		public double CurrentRoundStarted { get; set; }
		public double CurrentRoundLength { get; set; }
        public PSLocal Local { get { return null; } }

		public void LoadContent()
		{
			PlainSight.CurrentGame.GameScreen = this;

			m_characters = new PlainSight.PSCharacter[NetManager.Instance.GameInfo.MaxPlayers];
			
			for(byte i = 0; i < m_characters.Length; ++i)
			{
				m_characters[i] = PlainSight.SerializationHelper.LoadCharacter("default");
			}

			ChangeMap(NetManager.Instance.GameInfo.MapList[0]);
			ChangeRules((RuleSetTypes)NetManager.Instance.GameInfo.RuleSetType);

            // Reset before the peer starts so connections are counted from zero.
            NetManager.Instance.GameInfo.NumberOfPlayers = 0;
            NetManager.Instance.Peer.Start();
			NetManager.Instance.SetupHosting();
            NetManager.Instance.Peer.RunSleep = 1;

			// The server is built only after hosting is set up, and bots are added to it
			// afterwards.
			m_server = new PSServer(this);

			for(int i = 0; i < NetManager.Instance.MaxBots; ++i)
			{
				// Program sets MaxBots from the config's MinPlayers value, so that many bots are
				// added, at indices 0 up to MaxBots - 1.
				m_server.AddBot((byte)i, -1);
			}
		}

		/// <summary>
		/// There is no local player, so this returns byte.MaxValue and ignores writes.
		/// </summary>
		public byte LocalPlayerIndex { get { return byte.MaxValue; } set { } }
		public PSCharacter[] Characters { get { return m_characters; } }
		public PSServer Server { get { return m_server; } }
		public PSClient Client { get { return null; } }

        /// <summary>
        /// Counts only slots whose connection exists and reports Connected; slots with no
        /// connection are not counted.
        /// </summary>
        public int PlayerCount
        {
            get
            {
                int count = 0;

                if(m_server == null || m_server.Players == null)
                    return 0;

                for(int i = 0; i < m_server.Players.Length; ++i)
                {
                    if(m_server.Players[i] != null && m_server.Players[i].Connection != null && m_server.Players[i].Connection.Status == NetConnectionStatus.Connected)
                        ++count;
                }

                return count;
            }
        }

        /// <summary>
        /// Rewrites the slot's existing character in place, then wraps that same character object
        /// in a new server entry. This replaces whatever was in Players[playerIndex].
        /// </summary>
        public void SetupPlayer(byte playerIndex, NetConnection conn, string name, byte teamID, byte weaponID, byte hatID)
		{
			m_characters[playerIndex].Name = name;
			m_characters[playerIndex].PlayerIndex = playerIndex;
            m_characters[playerIndex].weaponID = weaponID;
            m_characters[playerIndex].hatID = hatID;
            m_characters[playerIndex].IsActive = true;
            m_characters[playerIndex].IsPlayerControlled = true;
            m_characters[playerIndex].InitialiseToLevel(null, teamID);
			m_server.Players[playerIndex] = new PSServerCharacter(m_characters[playerIndex], conn, false);
		}

		public void Update(double now)
		{
            if(m_server != null)
            {
                if(m_server.RoundStatus != GameRoundStatus.GameOver)
                {
                    Level.Instance.UpdatePowerUps(ScreenManager.ElapsedTime, CurrentGame.GameScreen.IsDedicatedServer);
                    for(int i = 0; i < m_server.Players.Length; ++i)
                    {
                        // Called for every index, including empty slots.
                        CheckVoidZones((byte)i);
                        if(m_server.Players[i] != null)
                        {
                            // Copies the top of the slot's state stack into the frame state, then
                            // applies it to the character at the same index.
                            m_server.Players[i].CurrentFrameState.CloneFrom(m_server.Players[i].StateStack.PeekState());
                            m_server.Players[i].CurrentFrameState.Apply(m_characters[i]);
                            // Apply() may override the velocity so,
                            if(!m_server.Players[i].Character.IsPlayerControlled)
                                m_server.Players[i].Local.Update(now);
                        }
                    }
                }

                // The server and rule set keep updating even after GameOver; only per-player
                // simulation stops.
                m_server.Update(now);

                if(m_ruleSet != null)
                    m_ruleSet.Update(ScreenManager.ElapsedTime);
            }
		}

		public void ChangeMap(string mapName)
		{
            NetManager.Instance.GameInfo.CurrentMapName = mapName;
			Level.Instance = PlainSight.SerializationHelper.LoadLevel(PSConstants.levelNameMap[mapName]);
			// A fresh power-up array is built on every map change, sized by the current
			// MaxPowerups.
			Level.Instance.PowerUps = new GameObject[NetManager.Instance.GameInfo.MaxPowerups];
			for(int i = 0; i < NetManager.Instance.GameInfo.MaxPowerups; ++i)
				Level.Instance.PowerUps[i] = PlainSight.SerializationHelper.LoadPhysicalObject("powerup");
			
			float spawnHeight;
			LevelEnvironments.SetupLevelEnvironment(PSConstants.levelNameMap[mapName], out spawnHeight);
			// Spawn distance comes from the environment setup; the CTF rule set later overrides it
			// with 0.
			Level.Instance.m_playerSpawnDistance = spawnHeight;
			LevelEnvironments.SetGravityInfluences(PSConstants.levelNameMap[mapName]);
			
			// Null only if called before LoadContent has built the array.
			if(Characters != null)
				for(int i = 0; i < Characters.Length; ++i)
				{
					Characters[i].contactMeshPart = -1;
                    Characters[i].ResetAllPerks();
				}

            // Null during LoadContent, because ChangeRules has not yet run.
            if(m_ruleSet != null)
                m_ruleSet.Reset();
		}

		public void ChangeRules(RuleSetTypes rules)
		{
			switch(rules)
			{
			case RuleSetTypes.Deathmatch:
			// Unknown values fall through to plain deathmatch.
			default:
				m_ruleSet = new DeathmatchRuleSet();
				break;
			case RuleSetTypes.TeamDeathmatch:
                NetManager.Instance.GameInfo.TeamPlay = true;
                // Keeps a larger team count but raises anything lower: 4 stays 4, 1 becomes 2.
                if(NetManager.Instance.GameInfo.NumberOfTeams < 2)
                    NetManager.Instance.GameInfo.NumberOfTeams = 2;

				m_ruleSet = new DeathmatchRuleSet();
				break;
			case RuleSetTypes.WeakestLink:
				m_ruleSet = new WeakestLinkRuleset();
				break;
			case RuleSetTypes.Horse:
				m_ruleSet = new HorseRuleset();
				break;
			case RuleSetTypes.RedVersusBlues:
				m_ruleSet = new RedVsBluesRuleset();
				NetManager.Instance.GameInfo.TeamPlay = true;
                // Unlike team deathmatch, this forces exactly two teams.
                NetManager.Instance.GameInfo.NumberOfTeams = 2;
				break;
			case RuleSetTypes.CTF:
				m_ruleSet = new CTFRuleset();
				Level.Instance.m_playerSpawnDistance = 0;
				NetManager.Instance.GameInfo.TeamPlay = true;
                NetManager.Instance.GameInfo.NumberOfTeams = 2;
				break;
			}
		}
	}
}
