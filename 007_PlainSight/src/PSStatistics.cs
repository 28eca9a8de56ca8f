/*
 * Keeps the local player's gameplay statistics in three layers for each counter: a running streak
 * that CheckTrackingMaximum folds into a best-streak value and resets, a per-match count that is
 * folded into a best-match value when the match closes, and a lifetime total. Game code reports
 * events through the increment and add methods and calls Update each frame to build up movement
 * and action durations; counters and durations only grow while the session has more than one
 * player, though on-screen bling still fires. MatchEnd or Quit closes a match: they fold the match
 * counts into their maxima, write everything to Content/pss.bin, push it to Steam stats and
 * leaderboards, and only then clear the streak and match buffers, because the Steam averages are
 * computed from the match counts. LoadFromFile rebuilds the shared instance from that file, and
 * GetSteamStats can overwrite the same fields with the values held by Steam.
 */
using System.IO;
using FenmeNia;
using Microsoft.Xna.Framework;

namespace PlainSight
{
	/// <summary>
	/// PSStatistics is a class that stores player statistics.
	/// </summary>
	public class PSStatistics: IStatistics
	{
		/// <summary>
		/// Shared instance. LoadFromFile replaces it with a new object, so code that kept a
		/// reference to the earlier object keeps updating that one instead.
		/// </summary>
		public static PSStatistics Instance = new PSStatistics();
		/// <summary>
		/// Each member is an index into the five int arrays below. Values are stored by position,
		/// in memory and in the save file, so inserting a member anywhere but just before Total
		/// shifts the meaning of every stored value after it. A file written with fewer members
		/// loads into the leading slots and leaves the rest at zero.
		/// </summary>
		public  enum Counts
		{
			DMPlay, DMWin, LUPlay, LUWin, CTFPlay, CTFWin, NNBPlay, NNBWin, TDMPlay, TDMWin, Attack, Kill, FlameKill, StealthKill, BlockedEnemy,
			Detonation, ExplodeKill, ExplodeChain, Jump, Dash, Slam, Death, FlameDeath, StealthDeath, ExplodeDeath, Blocked, Repelled,
			PowerupStealth, PowerupFlameSword, PowerupShield, PowerupChainDetonation, PowerupDoubleExplosion, PowerupBig, PowerupUnlock,
			FlagCapture, FlagReturn, LightenCap, BotzillaKill, NinjaKill,
			/// <summary>
			/// Total is not a counter. It is the array length, so it must stay the last member.
			/// </summary>
			BankedPoints, AbsorbedPoints, PointsLost, Multiplier, Total
		};
		/// <summary>
		/// Units differ by member. Idle, Block, Slam, Boost, Charge and Cling add the elapsedTime
		/// passed to Update. Run and InAir add the distance moved that frame. Speed adds a velocity
		/// magnitude. Total is the array length and must stay last.
		/// </summary>
		public enum Durations { Idle, Run, InAir, Block, Slam, Boost, Charge, Cling, Speed, Total };
		/// <summary>
		/// The three averages are only written by LoadFromFile, GetSteamStats and the read-back
		/// after each Steam average update. Nothing in this class computes them locally.
		/// </summary>
		private float m_averageBankedPoints;
		private float m_averageAbsorbedPoints;
		private float m_averageLostPoints;
		/// <summary>
		/// Current streak per counter. It is reset to zero each time CheckTrackingMaximum runs for
		/// that counter, and cleared in full when a match closes.
		/// </summary>
		private int[] m_trackingCounts;
		/// <summary>
		/// Best streak ever seen per counter. Only CheckTrackingMaximum, the file load and
		/// GetSteamStats change it.
		/// </summary>
		private int[] m_maxTrackingCounts;
		/// <summary>
		/// Count for the current match only. It also feeds the Steam average updates in
		/// SetSteamStats, so it must still hold the match's values when SetSteamStats runs.
		/// </summary>
		private int[] m_matchCounts;
		/// <summary>
		/// Best single-match count per counter, updated by CheckMatchMaximumCounts.
		/// </summary>
		private int[] m_maxMatchCounts;
		/// <summary>
		/// Lifetime totals. These are saved to file, sent to Steam and uploaded to the
		/// leaderboards.
		/// </summary>
		private int[] m_counts;
		/// <summary>
		/// Length of the current unbroken run of each duration. It is zeroed when CheckMaxDuration
		/// closes the run.
		/// </summary>
		private float[] m_trackingDurations;
		/// <summary>
		/// Longest closed run per duration. For Speed it holds the largest single per-frame
		/// velocity, as Update shows.
		/// </summary>
		private float[] m_maxDurations;
		/// <summary>
		/// Lifetime sum per duration. It is never reset here, only overwritten by loading.
		/// </summary>
		private float[] m_totalDurations;

		/// <summary>
		/// Sizes every counter array by Counts.Total and every duration array by Durations.Total,
		/// so all index casts in this class stay in range. The averages start at zero.
		/// </summary>
		public PSStatistics()
		{
			m_trackingCounts = new int[(int)Counts.Total];
			// These buffers are cleared again after each match; the fresh arrays already start at
			// zero.
			m_trackingCounts.Initialize();
			m_maxTrackingCounts = new int[(int)Counts.Total];
			m_maxTrackingCounts.Initialize();
			m_matchCounts = new int[(int)Counts.Total];
			m_matchCounts.Initialize();
			m_maxMatchCounts = new int[(int)Counts.Total];
			m_maxMatchCounts.Initialize();
			m_counts = new int[(int)Counts.Total];
			m_counts.Initialize();
			m_trackingDurations = new float[(int)Durations.Total];
			m_trackingDurations.Initialize();
			m_totalDurations = new float[(int)Durations.Total];
			m_totalDurations.Initialize();
			m_maxDurations = new float[(int)Durations.Total];
			m_maxDurations.Initialize();
		}

		/// <summary>
		/// Expects to run once per frame with the time since the last frame. It compares the local
		/// player's CurrentState with WasState, adds to the duration of each activity that is still
		/// going on, and closes the run of each activity that has stopped so its length can compete
		/// for the maximum.
		/// </summary>
		public void Update(float elapsedTime)
		{
			// Track movement durations
			PSCharacterState fireUpdateState = GameplayScreen.Instance.LocalPlayer.CurrentState;
			// Distance moved since the previous state. Run and InAir add this value rather than
			// time, so their durations are measured in distance.
			float movement = (fireUpdateState.Position - GameplayScreen.Instance.LocalPlayer.WasState.Position).Length();
			// On a frame where the position has barely changed, the velocity magnitude is added
			// and the run is closed right away. The tracked value therefore never holds more than
			// one frame, and the maximum ends up as the largest velocity seen on such a frame. For
			// example, a velocity of (3,4) records 5 if the stored maximum is lower.
			if (movement < 0.0001f)
			{
				AddDuration(Durations.Speed, fireUpdateState.Velocity.Length());
				CheckMaxDuration(Durations.Speed);
			}
			// Idle and Run only build up while no action flag at all is set. An idle player adds
			// time, and a moving one adds the distance moved. Any action such as block or boost
			// closes both runs.
			if ((uint)fireUpdateState.Actions == (uint)PSPlayerActionFlags.PlayerActionNone)
				if (GameplayScreen.Instance.LocalPlayer.MovementDirection == MovementStates.kNil)
				{
					AddDuration(Durations.Idle, elapsedTime);
				}
				else
				{
					AddDuration(Durations.Run, movement);
				}
			else
			{
				CheckMaxDuration(Durations.Run);
				CheckMaxDuration(Durations.Idle);
			}
			// Air time builds up as distance. While the player is on the ground, the current air
			// run is closed.
			if (fireUpdateState.IsAirborne)
			{
				AddDuration(Durations.InAir, movement);
				// Checks against the lifetime InAir total, not the current run. Once the total
				// reaches this value, the achievement is set again on every airborne frame.
				if (m_totalDurations[(int)Durations.InAir] >= 1609344.0f)
				{
                    PSAchievement.SetAchievement(EAchievements.ACH_LONG_FLIGHT);
				}
			}
			else
			{
				CheckMaxDuration(Durations.InAir);
			}
			// The masked comparison is true only when all bits of the flag are set. Each of the
			// next five blocks follows the same pattern: add elapsedTime while the flag is held,
			// and close the run on the first frame without it.
			if (((int)fireUpdateState.Actions & (int)PSPlayerActionFlags.PlayerActionBlock) ==
				(int)PSPlayerActionFlags.PlayerActionBlock)
			{
				AddDuration(Durations.Block, elapsedTime);
			}
			else
			{
				CheckMaxDuration(Durations.Block);
			}
			if (((int)fireUpdateState.Actions & (int)PSPlayerActionFlags.PlayerActionBoost) ==
				(int)PSPlayerActionFlags.PlayerActionBoost)
			{
				AddDuration(Durations.Boost, elapsedTime);
			}
			else
			{
				CheckMaxDuration(Durations.Boost);
			}
			if (((int)fireUpdateState.Actions & (int)PSPlayerActionFlags.PlayerActionSlam) ==
				(int)PSPlayerActionFlags.PlayerActionSlam)
			{
				AddDuration(Durations.Slam, elapsedTime);
			}
			else
			{
				CheckMaxDuration(Durations.Slam);
			}
			if (((int)fireUpdateState.Actions & (int)PSPlayerActionFlags.PlayerActionCharge) ==
				(int)PSPlayerActionFlags.PlayerActionCharge)
			{
				AddDuration(Durations.Charge, elapsedTime);
			}
			else
			{
				CheckMaxDuration(Durations.Charge);
			}
			if (((int)fireUpdateState.Actions & (int)PSPlayerActionFlags.PlayerActionCling) ==
				(int)PSPlayerActionFlags.PlayerActionCling)
			{
				AddDuration(Durations.Cling, elapsedTime);
			}
			else
			{
                CheckMaxDuration(Durations.Cling);
			}
		}

        /// <summary>
        /// Closes a match that reached its end. The win is counted first so that it is part of the
        /// match counts and lifetime totals that are folded, saved and sent.
        /// </summary>
        public void MatchEnd()
        {
            // IncrementWinCount only counts a win when the local player or team ranks first. A
            // loss changes nothing here.
            IncrementWinCount();
            CheckMatchMaximumCounts();
            SaveToFile();
            // Clearing must come after SaveToFile, because SaveToFile calls SetSteamStats, which
            // reads m_matchCounts for the averages. Clearing the tracking buffers here drops any
            // open streaks without folding them into their maxima.
            System.Array.Clear(m_trackingCounts, 0, m_trackingCounts.Length);
            System.Array.Clear(m_trackingDurations, 0, m_trackingDurations.Length);
            System.Array.Clear(m_matchCounts, 0, m_matchCounts.Length);
        }

        /// <summary>
        /// Same closing sequence as MatchEnd, except that no win is counted.
        /// </summary>
        public void Quit()
        {
            CheckMatchMaximumCounts();
            SaveToFile();
            System.Array.Clear(m_trackingCounts, 0, m_trackingCounts.Length);
            System.Array.Clear(m_trackingDurations, 0, m_trackingDurations.Length);
            System.Array.Clear(m_matchCounts, 0, m_matchCounts.Length);
        }

        /// <summary>
        /// Reads the current streak. It is zero right after CheckTrackingMaximum has run for that
        /// counter.
        /// </summary>
        public int GetTrackingCount(Counts countType)
        {
            return m_trackingCounts[(int)countType];
        }
        /// <summary>
        /// Reads the count for the current match, which is zero after MatchEnd or Quit.
        /// </summary>
        public int GetMatchCount(Counts countType)
        {
            return m_matchCounts[(int)countType];
        }

		/// <summary>
		/// Lifetime total, including values loaded from file or Steam.
		/// </summary>
		public int GetCount(Counts countType)
		{
			return m_counts[(int)countType];
		}

		/// <summary>
		/// Adds an arbitrary amount to all three layers, but only in multiplayer sessions.
		/// </summary>
		public void AddToCount(Counts countType, int amountToAdd)
		{
            if (NetManager.Instance.GameInfo.NumberOfPlayers > 1)
            {
                m_trackingCounts[(int)countType] += amountToAdd;
                m_matchCounts[(int)countType] += amountToAdd;
                m_counts[(int)countType] += amountToAdd;
                // Closes the streak right after adding to it, so the streak never holds more than
                // one addition. The stored maximum becomes the largest single amount added. For
                // example, adding 50 and then 30 leaves a maximum of 50, not 80.
                CheckTrackingMaximum(countType);
            }
            // Runs even in a single-player session, so the on-screen feedback appears although
            // nothing was counted.
            TriggerCountBling(countType);
		}

		/// <summary>
		/// Adds one to the streak, match and lifetime layers in multiplayer sessions. Unlike
		/// AddToCount, it leaves the streak open so it can grow until CheckTrackingMaximum closes
		/// it.
		/// </summary>
		public void IncrementCount(Counts countType)
		{
			if (NetManager.Instance.GameInfo.NumberOfPlayers > 1)
			{
				m_trackingCounts[(int)countType]++;
				m_matchCounts[(int)countType]++;
				m_counts[(int)countType]++;
			}
			TriggerCountBling( countType );
		}
		
		/// <summary>
		/// Counts one play of the current rule set. The value read from GameInfo is cast to
		/// RuleSetTypes, and any value not handled below is ignored.
		/// </summary>
		public void IncrementPlayCount()
		{
			RuleSetTypes ruleSetType = (RuleSetTypes) NetManager.Instance.GameInfo.RuleSetType;
			switch (ruleSetType)
			{
				case RuleSetTypes.Deathmatch:
				case RuleSetTypes.TeamDeathmatch:
					// Deathmatch and TeamDeathmatch share one branch. The TeamPlay flag, not the
					// rule set value, decides between the TDM and DM counters.
					if ( NetManager.Instance.GameInfo.TeamPlay )
					{
						IncrementCount(Counts.TDMPlay);
					}
					else
					{
						IncrementCount(Counts.DMPlay);
					}
					break;
				// The Horse rule set is counted under LU and RedVersusBlues under NNB. The win
				// counts use the same pairing.
				case RuleSetTypes.Horse:
					IncrementCount(Counts.LUPlay);
					break;
				case RuleSetTypes.CTF:
					IncrementCount(Counts.CTFPlay);
					break;
				case RuleSetTypes.RedVersusBlues:
					IncrementCount(Counts.NNBPlay);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Counts a win for the current rule set when the local player or team is ranked first. It
		/// then uploads the new lifetime win total to that mode's leaderboard and checks the win
		/// achievements. Leaderboard indices 0 to 4 map to CTF, DM, LU, NNB and TDM, the same order
		/// SetSteamStats uses.
		/// </summary>
		public void IncrementWinCount()
		{
			RuleSetTypes ruleSetType = (RuleSetTypes) NetManager.Instance.GameInfo.RuleSetType;
			switch (ruleSetType)
			{
				case RuleSetTypes.Deathmatch:
				case RuleSetTypes.TeamDeathmatch:
					// Team play counts a TDM win when the local team ranks first. Without team
					// play the LocalRank check below decides.
					if ( NetManager.Instance.GameInfo.TeamPlay && GameplayScreen.Instance.Ranking.LocalTeamRank == 1 )
					{
                        IncrementCount(Counts.TDMWin);
                        // The uploaded score is the lifetime total. In a single-player session
                        // IncrementCount leaves it unchanged, so the previous total is sent again
                        // and WonAMatch still runs.
                        CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[4], m_counts[(int)Counts.TDMWin], null, 0);
                        WonAMatch();
                    }
                    else if (!NetManager.Instance.GameInfo.TeamPlay && GameplayScreen.Instance.Ranking.LocalRank == 1)
					{
						IncrementCount(Counts.DMWin);
                        CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[1], m_counts[(int)Counts.DMWin], null, 0);
                        WonAMatch();
					}
					break;
				case RuleSetTypes.Horse:
					// Horse and RedVersusBlues are judged by individual rank, while CTF below is
					// judged by team rank.
					if (GameplayScreen.Instance.Ranking.LocalRank == 1)
					{
						IncrementCount(Counts.LUWin);
                        CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[2], m_counts[(int)Counts.LUWin], null, 0);
                        WonAMatch();
					}
					break;
				case RuleSetTypes.CTF:
					if (GameplayScreen.Instance.Ranking.LocalTeamRank == 1)
					{
						IncrementCount(Counts.CTFWin);
                        CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[0], m_counts[(int)Counts.CTFWin], null, 0);
                        WonAMatch();
					}
					break;
				case RuleSetTypes.RedVersusBlues:
					if (GameplayScreen.Instance.Ranking.LocalRank == 1)
					{
						IncrementCount(Counts.NNBWin);
                        CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[3], m_counts[(int)Counts.NNBWin], null, 0);
                        WonAMatch();
					}
					break;
				default:
					break;
			}
		}

        /// <summary>
        /// Sets the first-win achievement on every win. The second achievement also requires at
        /// least one lifetime win in each of the five win counters. For example, with TDM, DM, LU
        /// and CTF wins but NNBWin still zero, it is not set.
        /// </summary>
        private void WonAMatch()
        {
            PSAchievement.SetAchievement(EAchievements.ACH_WIN_ONE_GAME);
            if (m_counts[(int)Counts.TDMWin] > 0
            && m_counts[(int)Counts.DMWin] > 0
            && m_counts[(int)Counts.LUWin] > 0
            && m_counts[(int)Counts.CTFWin] > 0
            && m_counts[(int)Counts.NNBWin] > 0)
            {
                PSAchievement.SetAchievement(EAchievements.ACH_WIN_EACH_GAME);
            }
        }
		
		/// <summary>
		/// Counts a kill and then sorts it by the power-up active in the previous state. Under the
		/// Horse rule set, the same power-ups count as NinjaKill and BotzillaKill instead. A kill
		/// made without the power-up closes the FlameKill or StealthKill streak, so those streaks
		/// measure consecutive power-up kills. CheckCurrentLifeMaximums does not close them on
		/// death.
		/// </summary>
		public void IncrementKillCount()
		{
			IncrementCount(Counts.Kill);
			if (GameplayScreen.Instance.LocalPlayer.WasState.ActivePowerUp == PowerUpType.PowerAttack)
			{
				if (NetManager.Instance.GameInfo.RuleSetType == (int)RuleSetTypes.Horse)
				{
					IncrementCount(Counts.NinjaKill);
				}
				else
				{
					IncrementCount(Counts.FlameKill);
					// The achievement fires once the current streak exceeds 5, so on the sixth
					// consecutive flame kill, and again on every further kill in that streak. In
					// Horse matches this streak is neither increased nor closed.
					if (m_trackingCounts[(int)Counts.FlameKill] > 5)
					{
						PSAchievement.SetAchievement(EAchievements.ACH_FLAME_KILLS);	
					}
				}
			}
			else
				CheckTrackingMaximum(Counts.FlameKill);
			// Same rule as the flame branch above, applied to kills made while Stealth was active.
			if (GameplayScreen.Instance.LocalPlayer.WasState.ActivePowerUp == PowerUpType.Stealth)
			{
                if (NetManager.Instance.GameInfo.RuleSetType == (int)RuleSetTypes.Horse)
                {
                    IncrementCount(Counts.BotzillaKill);
                }
                else
                {
                    IncrementCount(Counts.StealthKill);
                    if (m_trackingCounts[(int)Counts.StealthKill] > 5)
                    {
                        PSAchievement.SetAchievement(EAchievements.ACH_STEALTH_KILLS);
                    }
                }
			}
			else
				CheckTrackingMaximum(Counts.StealthKill);
		}

		/// <summary>
		/// An explosion death is counted only as ExplodeDeath and not as Death, so it triggers a
		/// different bling and skips the power-up death counters. Either kind of death then closes
		/// the per-life streaks.
		/// </summary>
		public void IncrementDeathCount(bool explodeDeath)
		{
			if (explodeDeath)
				IncrementCount(Counts.ExplodeDeath);
			else
			{
				IncrementCount(Counts.Death);
				if (GameplayScreen.Instance.LocalPlayer.WasState.ActivePowerUp == PowerUpType.PowerAttack)
				{
					IncrementCount(Counts.FlameDeath);
				}
				if (GameplayScreen.Instance.LocalPlayer.WasState.ActivePowerUp == PowerUpType.Stealth)
				{
					IncrementCount(Counts.StealthDeath);
				}	
			}
			// Dying ends the life, so the listed streaks are folded into their maxima and reset.
			// This makes those maxima best-per-life values.
			CheckCurrentLifeMaximums();
		}

		/// <summary>
		/// Closes the streak of each listed counter. Counters left off this list keep building
		/// their streak across deaths, until something else closes them or the match ends and the
		/// buffer is cleared.
		/// </summary>
		public void CheckCurrentLifeMaximums()
		{
			CheckTrackingMaximum(Counts.Kill);
			CheckTrackingMaximum(Counts.Attack);
			CheckTrackingMaximum(Counts.Blocked);
			CheckTrackingMaximum(Counts.BlockedEnemy);
			CheckTrackingMaximum(Counts.Dash);
			CheckTrackingMaximum(Counts.Jump);
			CheckTrackingMaximum(Counts.PowerupChainDetonation);
			CheckTrackingMaximum(Counts.PowerupFlameSword);
			CheckTrackingMaximum(Counts.PowerupShield);
			CheckTrackingMaximum(Counts.PowerupStealth);
			CheckTrackingMaximum(Counts.Repelled);
			CheckTrackingMaximum(Counts.Slam);
			CheckTrackingMaximum(Counts.ExplodeKill);
			CheckTrackingMaximum(Counts.BotzillaKill);
			CheckTrackingMaximum(Counts.NinjaKill);
			CheckTrackingMaximum(Counts.FlagCapture);
			CheckTrackingMaximum(Counts.FlagReturn);
			CheckTrackingMaximum(Counts.LightenCap);
		}

		/// <summary>
		/// Keeps the larger of the stored maximum and the current streak, then always zeroes the
		/// streak, even when it did not beat the maximum.
		/// </summary>
		public void CheckTrackingMaximum(Counts countType)
		{	
			if (m_maxTrackingCounts[(int)countType] < m_trackingCounts[(int)countType])
				m_maxTrackingCounts[(int) countType] = m_trackingCounts[(int)countType];
			m_trackingCounts[(int)countType] = 0;
		}

        /// <summary>
        /// Covers every counter index from Total-1 down to 0. It does not clear m_matchCounts,
        /// because the callers still need those values when saving.
        /// </summary>
        private void CheckMatchMaximumCounts()
        {
            for (int countIndex = (int)Counts.Total-1; countIndex >= 0; countIndex--)
            {
                if (m_maxMatchCounts[countIndex] < m_matchCounts[countIndex])
                    m_maxMatchCounts[countIndex] = m_matchCounts[countIndex];
            }
        }

		/// <summary>
		/// Maps a counter to its on-screen bling. Counters without a case, such as Jump or any of
		/// the points counters, show nothing.
		/// </summary>
		private void TriggerCountBling(Counts countType)
		{
			switch ( countType )
			{
				case Counts.BlockedEnemy :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kSuccessfullyBlockedEnemy );
					break;
				case Counts.Blocked :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kBlocked );
					break;
				case Counts.Repelled :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kRepelled );
					break;
				case Counts.Kill :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kFrag );
					break;
				case Counts.Death :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kKilled );
					break;
				case Counts.FlameKill :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kFireSword );
					break;
				case Counts.StealthKill :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kStealth );
					break;
				case Counts.Detonation :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kExplode );
					break;
				case Counts.PowerupStealth :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPowerupStealth );
					break;
				case Counts.PowerupFlameSword :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPowerupFlameSword );
					break;
				case Counts.PowerupShield :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPowerupShield );
					break;
				case Counts.PowerupDoubleExplosion :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPowerupDoubleExplosion );
					break;
				case Counts.PowerupBig :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPowerupBig );
					break;
				case Counts.PowerupChainDetonation :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPowerupChainDetonation );
					break;
				case Counts.PowerupUnlock :
					GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPowerupUnlock );
					break;
				case Counts.ExplodeDeath :
					 GameplayScreen.Instance.UI.Bling.TriggerBling( BlingType.kPlayerExplosionDeath );
					break;
				default : break;
			}
		}

		/// <summary>
		/// Duration counterpart of the multiplayer gate in IncrementCount: in single-player
		/// sessions nothing is added to either the current run or the lifetime total.
		/// </summary>
		private void AddDuration(Durations durationType, float duration)
		{
			if (NetManager.Instance.GameInfo.NumberOfPlayers > 1)
			{
				m_trackingDurations[(int)durationType] += duration;
				m_totalDurations[(int)durationType] += duration;
			}
		}

		/// <summary>
		/// Only acts when a run is open. A run of zero leaves the maximum unchanged, so calling
		/// this every frame while an activity is off costs only the comparison.
		/// </summary>
		private void CheckMaxDuration(Durations durationType)
		{	
			if (m_trackingDurations[(int)durationType] > 0.0f)
			{
				if (m_maxDurations[(int)durationType] < m_trackingDurations[(int)durationType])
					m_maxDurations[(int) durationType] = m_trackingDurations[(int)durationType];
				m_trackingDurations[(int)durationType] = 0.0f;
			}
		}

		/// <summary>
		/// Lifetime sum in the units noted on the Durations enum.
		/// </summary>
		public float GetTotalDuration(Durations durationType)
		{
			return m_totalDurations[(int)durationType];
		}
		/// <summary>
		/// Longest closed run. A run still open is not included until CheckMaxDuration closes it.
		/// </summary>
		public float GetMaxDuration(Durations durationType)
		{
			return m_maxDurations[(int)durationType];
		}

		/// <summary>
		/// Writes the persistent layers to the local file and then sends them to Steam. Streak and
		/// match counts and open durations are not saved, because they are cleared when a match
		/// closes.
		/// </summary>
		public void SaveToFile()
		{
		    // save locally
		    {
                // Open
                using (FileStream fs = new FileStream("Content/pss.bin", FileMode.Create))
                {

                    // Write Max Tracking Counts
                    BinaryWriter b = new BinaryWriter(fs);
                    // Each array is written as its length followed by its elements. That lets
                    // LoadFromFile read a file written with a different number of members.
                    b.Write(m_maxTrackingCounts.Length);
                    for (int i = 0; i < m_maxTrackingCounts.Length; i++)
                    {
                        b.Write(m_maxTrackingCounts[i]);
                    }

                    // Write Max Match Counts
                    b.Write(m_maxMatchCounts.Length);
                    for (int i = 0; i < m_maxMatchCounts.Length; i++)
                    {
                        b.Write(m_maxMatchCounts[i]);
                    }

                    // Write Counts
                    b.Write(m_counts.Length);
                    for (int i = 0; i < m_counts.Length; i++)
                    {
                        b.Write(m_counts[i]);
                    }

                    // Write Total Durations
                    b.Write(m_totalDurations.Length);
                    for (int i = 0; i < m_totalDurations.Length; i++)
                    {
                        b.Write(m_totalDurations[i]);
                    }

                    // Write Max Durations
                    b.Write(m_maxDurations.Length);
                    for (int i = 0; i < m_maxDurations.Length; i++)
                    {
                        b.Write(m_maxDurations[i]);
                    }

                    // Write Averages
                    b.Write(m_averageBankedPoints);
                    // The averages go last, in the order banked, lost, absorbed. LoadFromFile
                    // reads them in exactly this order.
                    b.Write(m_averageLostPoints);
                    b.Write(m_averageAbsorbedPoints);
                }
		    }

		    // save to Steam
            SetSteamStats();
        }

		/// <summary>
		/// Replaces the shared instance and Global.Statistics with a zeroed object before reading.
		/// If reading fails, the game continues with zero statistics. Only a missing file is
		/// handled here; other I/O errors propagate to the caller after the instance has already
		/// been replaced.
		/// </summary>
		public static void LoadFromFile()
		{
			Instance = new PSStatistics();
			Global.Statistics = Instance;
			try
			{
				using (FileStream fs = new FileStream("Content/pss.bin", FileMode.Open))
				{
					BinaryReader b = new BinaryReader(fs);

					// Read Max Tracking Counts
					int mCount = b.ReadInt32();
					// Reads as many values as the smaller of the stored length and the current
					// array length. Slots beyond the stored length keep their zero.
					for (int i = 0; i < mCount && i < Instance.m_maxTrackingCounts.Length; i++)
					{
						Instance.m_maxTrackingCounts[i] = b.ReadInt32();
					}

					// Read Max Match Counts
					mCount = b.ReadInt32();
					for (int i = 0; i < mCount && i < Instance.m_maxMatchCounts.Length; i++)
					{
						Instance.m_maxMatchCounts[i] = b.ReadInt32();
					}

					// Read Counts
					mCount = b.ReadInt32();
					for (int i = 0; i < mCount && i < Instance.m_counts.Length; i++)
					{
						Instance.m_counts[i] = b.ReadInt32();
					}

					// Read Total Durations
					mCount = b.ReadInt32();
					for (int i = 0; i < mCount && i < Instance.m_totalDurations.Length; i++)
					{
						Instance.m_totalDurations[i] = b.ReadSingle();
					}

					// Read Max Durations
					mCount = b.ReadInt32();
					for (int i = 0; i < mCount && i < Instance.m_maxDurations.Length; i++)
					{
						Instance.m_maxDurations[i] = b.ReadSingle();
					}			
					
					// Read Bank Averages
					Instance.m_averageBankedPoints = b.ReadSingle();
					// Read in the same order SaveToFile writes them: banked, lost, absorbed.
					Instance.m_averageLostPoints = b.ReadSingle();
					Instance.m_averageAbsorbedPoints = b.ReadSingle();
				}
			}
			catch (FileNotFoundException ex)
			{
                // create one now
                Instance.SaveToFile();

				// With no file present, a zeroed file is written, and SaveToFile also pushes the
				// zero values to Steam when Steam is ready. The missing file is then logged.
				PSLog.Info("Error Loading Stats: " + ex.ToString());
			}
		}

        /// <summary>
        /// Overwrites local values with those held by Steam, passing each array slot by reference.
        /// Counters with no Steam key here, such as PowerupBig or Multiplier's lifetime total, keep
        /// their current value.
        /// </summary>
        public void GetSteamStats()
        {
            CSteamAchievements.GetStatInt("NumDMGames", ref m_counts[(int)Counts.DMPlay]);
            CSteamAchievements.GetStatInt("NumDMWins", ref m_counts[(int)Counts.DMWin]);
            CSteamAchievements.GetStatInt("NumLUGames", ref m_counts[(int)Counts.LUPlay]);
            CSteamAchievements.GetStatInt("NumLUWins", ref m_counts[(int)Counts.LUWin]);
            CSteamAchievements.GetStatInt("NumCTFGames", ref m_counts[(int)Counts.CTFPlay]);
            CSteamAchievements.GetStatInt("NumCTFWins", ref m_counts[(int)Counts.CTFWin]);
            CSteamAchievements.GetStatInt("NumNNBGames", ref m_counts[(int)Counts.NNBPlay]);
            CSteamAchievements.GetStatInt("NumNNBWins", ref m_counts[(int)Counts.NNBWin]);
            CSteamAchievements.GetStatInt("NumTDMGames", ref m_counts[(int)Counts.TDMPlay]);
            CSteamAchievements.GetStatInt("NumTDMWins", ref m_counts[(int)Counts.TDMWin]);
            CSteamAchievements.GetStatInt("NumAttacks", ref m_counts[(int)Counts.Attack]);
            CSteamAchievements.GetStatInt("NumKills", ref m_counts[(int)Counts.Kill]);
            CSteamAchievements.GetStatInt("NumFlameKills", ref m_counts[(int)Counts.FlameKill]);
            CSteamAchievements.GetStatInt("NumStealthKills", ref m_counts[(int)Counts.StealthKill]);
            CSteamAchievements.GetStatInt("NumBlocks", ref m_counts[(int)Counts.BlockedEnemy]);
            CSteamAchievements.GetStatInt("NumMeltdowns", ref m_counts[(int)Counts.Detonation]);
            CSteamAchievements.GetStatInt("NumMeltKills", ref m_counts[(int)Counts.ExplodeKill]);
            CSteamAchievements.GetStatInt("NumJumps", ref m_counts[(int)Counts.Jump]);
            CSteamAchievements.GetStatInt("NumDashes", ref m_counts[(int)Counts.Dash]);
            CSteamAchievements.GetStatInt("NumSlams", ref m_counts[(int)Counts.Slam]);
            CSteamAchievements.GetStatInt("NumDeaths", ref m_counts[(int)Counts.Death]);
            CSteamAchievements.GetStatInt("NumFlameDeaths", ref m_counts[(int)Counts.FlameDeath]);
            CSteamAchievements.GetStatInt("NumStealthDeaths", ref m_counts[(int)Counts.StealthDeath]);
            CSteamAchievements.GetStatInt("NumExplodeDeaths", ref m_counts[(int)Counts.ExplodeDeath]);
            CSteamAchievements.GetStatInt("NumBlockeds", ref m_counts[(int)Counts.Blocked]);
            CSteamAchievements.GetStatInt("NumRepels", ref m_counts[(int)Counts.Repelled]);
            CSteamAchievements.GetStatInt("NumPUPStealth", ref m_counts[(int)Counts.PowerupStealth]);
            CSteamAchievements.GetStatInt("NumPUPFlame", ref m_counts[(int)Counts.PowerupFlameSword]);
            CSteamAchievements.GetStatInt("NumPUPShield", ref m_counts[(int)Counts.PowerupShield]);
            CSteamAchievements.GetStatInt("NumPUPChain", ref m_counts[(int)Counts.PowerupChainDetonation]);
            CSteamAchievements.GetStatInt("NumFlagCap", ref m_counts[(int)Counts.FlagCapture]);
            CSteamAchievements.GetStatInt("NumFlagRet", ref m_counts[(int)Counts.FlagReturn]);
            CSteamAchievements.GetStatInt("NumLUTag", ref m_counts[(int)Counts.LightenCap]);
            CSteamAchievements.GetStatInt("NumBotKills", ref m_counts[(int)Counts.BotzillaKill]);
            CSteamAchievements.GetStatInt("NumNinjaKills", ref m_counts[(int)Counts.NinjaKill]);

            // The Track keys map to best-streak values. LightenCap, BotzillaKill and NinjaKill
            // have no Track key.
            CSteamAchievements.GetStatInt("TrackAttacks", ref m_maxTrackingCounts[(int)Counts.Attack]);
            CSteamAchievements.GetStatInt("TrackKills", ref m_maxTrackingCounts[(int)Counts.Kill]);
            CSteamAchievements.GetStatInt("TrackFlameKills", ref m_maxTrackingCounts[(int)Counts.FlameKill]);
            CSteamAchievements.GetStatInt("TrackStealthKills", ref m_maxTrackingCounts[(int)Counts.StealthKill]);
            CSteamAchievements.GetStatInt("TrackBlocks", ref m_maxTrackingCounts[(int)Counts.BlockedEnemy]);
            CSteamAchievements.GetStatInt("TrackMeltKills", ref m_maxTrackingCounts[(int)Counts.ExplodeKill]);
            CSteamAchievements.GetStatInt("TrackJumps", ref m_maxTrackingCounts[(int)Counts.Jump]);
            CSteamAchievements.GetStatInt("TrackDashes", ref m_maxTrackingCounts[(int)Counts.Dash]);
            CSteamAchievements.GetStatInt("TrackSlams", ref m_maxTrackingCounts[(int)Counts.Slam]);
            CSteamAchievements.GetStatInt("TrackBlockeds", ref m_maxTrackingCounts[(int)Counts.Blocked]);
            CSteamAchievements.GetStatInt("TrackRepels", ref m_maxTrackingCounts[(int)Counts.Repelled]);
            CSteamAchievements.GetStatInt("TrackPUPStealth", ref m_maxTrackingCounts[(int)Counts.PowerupStealth]);
            CSteamAchievements.GetStatInt("TrackPUPFlame", ref m_maxTrackingCounts[(int)Counts.PowerupFlameSword]);
            CSteamAchievements.GetStatInt("TrackPUPShield", ref m_maxTrackingCounts[(int)Counts.PowerupShield]);
            CSteamAchievements.GetStatInt("TrackPUPChain", ref m_maxTrackingCounts[(int)Counts.PowerupChainDetonation]);
            CSteamAchievements.GetStatInt("TrackFlagCap", ref m_maxTrackingCounts[(int)Counts.FlagCapture]);
            CSteamAchievements.GetStatInt("TrackFlagRet", ref m_maxTrackingCounts[(int)Counts.FlagReturn]);

            // The Match keys map to best-single-match values, including deaths, which have no
            // Track key.
            CSteamAchievements.GetStatInt("MatchAttacks", ref m_maxMatchCounts[(int)Counts.Attack]);
            CSteamAchievements.GetStatInt("MatchKills", ref m_maxMatchCounts[(int)Counts.Kill]);
            CSteamAchievements.GetStatInt("MatchFlameKills", ref m_maxMatchCounts[(int)Counts.FlameKill]);
            CSteamAchievements.GetStatInt("MatchStealthKills", ref m_maxMatchCounts[(int)Counts.StealthKill]);
            CSteamAchievements.GetStatInt("MatchBlocks", ref m_maxMatchCounts[(int)Counts.BlockedEnemy]);
            CSteamAchievements.GetStatInt("MatchMeltdowns", ref m_maxMatchCounts[(int)Counts.Detonation]);
            CSteamAchievements.GetStatInt("MatchMeltKills", ref m_maxMatchCounts[(int)Counts.ExplodeKill]);
            CSteamAchievements.GetStatInt("MatchJumps", ref m_maxMatchCounts[(int)Counts.Jump]);
            CSteamAchievements.GetStatInt("MatchDashes", ref m_maxMatchCounts[(int)Counts.Dash]);
            CSteamAchievements.GetStatInt("MatchSlams", ref m_maxMatchCounts[(int)Counts.Slam]);
            CSteamAchievements.GetStatInt("MatchDeaths", ref m_maxMatchCounts[(int)Counts.Death]);
            CSteamAchievements.GetStatInt("MatchFlameDeaths", ref m_maxMatchCounts[(int)Counts.FlameDeath]);
            CSteamAchievements.GetStatInt("MatchStealthDeaths", ref m_maxMatchCounts[(int)Counts.StealthDeath]);
            CSteamAchievements.GetStatInt("MatchExplodeDeaths", ref m_maxMatchCounts[(int)Counts.ExplodeDeath]);
            CSteamAchievements.GetStatInt("MatchBlockeds", ref m_maxMatchCounts[(int)Counts.Blocked]);
            CSteamAchievements.GetStatInt("MatchRepels", ref m_maxMatchCounts[(int)Counts.Repelled]);
            CSteamAchievements.GetStatInt("MatchPUPStealth", ref m_maxMatchCounts[(int)Counts.PowerupStealth]);
            CSteamAchievements.GetStatInt("MatchPUPFlame", ref m_maxMatchCounts[(int)Counts.PowerupFlameSword]);
            CSteamAchievements.GetStatInt("MatchPUPShield", ref m_maxMatchCounts[(int)Counts.PowerupShield]);
            CSteamAchievements.GetStatInt("MatchPUPChain", ref m_maxMatchCounts[(int)Counts.PowerupChainDetonation]);
            CSteamAchievements.GetStatInt("MatchFlagCap", ref m_maxMatchCounts[(int)Counts.FlagCapture]);
            CSteamAchievements.GetStatInt("MatchFlagRet", ref m_maxMatchCounts[(int)Counts.FlagReturn]);
            CSteamAchievements.GetStatInt("MatchLUTag", ref m_maxMatchCounts[(int)Counts.LightenCap]);
            CSteamAchievements.GetStatInt("MatchBotKills", ref m_maxMatchCounts[(int)Counts.BotzillaKill]);
            CSteamAchievements.GetStatInt("MatchNinjaKills", ref m_maxMatchCounts[(int)Counts.NinjaKill]);

            // These points and chain maxima live in the best-streak array. Because AddToCount
            // closes the streak after each addition, they hold the largest single amount added.
            CSteamAchievements.GetStatInt("MaxAbsorbed", ref m_maxTrackingCounts[(int)Counts.AbsorbedPoints]);
            CSteamAchievements.GetStatInt("MaxBanked", ref m_maxTrackingCounts[(int)Counts.BankedPoints]);
            CSteamAchievements.GetStatInt("MaxMultiplier", ref m_maxTrackingCounts[(int)Counts.Multiplier]);
            CSteamAchievements.GetStatInt("MaxExplosionChain", ref m_maxTrackingCounts[(int)Counts.ExplodeChain]);
            CSteamAchievements.GetStatInt("MaxPointsLost", ref m_maxTrackingCounts[(int)Counts.PointsLost]);

            // MaxSpeed comes from the Speed slot of the maximum durations. Its lifetime total has
            // no Steam key.
            CSteamAchievements.GetStatFloat("MaxSpeed", ref m_maxDurations[(int)Durations.Speed]);

            CSteamAchievements.GetStatFloat("DurIdle", ref m_totalDurations[(int)Durations.Idle]);
            CSteamAchievements.GetStatFloat("DurRun", ref m_totalDurations[(int)Durations.Run]);
            CSteamAchievements.GetStatFloat("DurInAir", ref m_totalDurations[(int)Durations.InAir]);
            CSteamAchievements.GetStatFloat("DurBlock", ref m_totalDurations[(int)Durations.Block]);
            CSteamAchievements.GetStatFloat("DurSlam", ref m_totalDurations[(int)Durations.Slam]);
            CSteamAchievements.GetStatFloat("DurBoost", ref m_totalDurations[(int)Durations.Boost]);
            CSteamAchievements.GetStatFloat("DurCharge", ref m_totalDurations[(int)Durations.Charge]);
            CSteamAchievements.GetStatFloat("DurCling", ref m_totalDurations[(int)Durations.Cling]);

            CSteamAchievements.GetStatFloat("MaxDurIdle", ref m_maxDurations[(int)Durations.Idle]);
            CSteamAchievements.GetStatFloat("MaxDurRun", ref m_maxDurations[(int)Durations.Run]);
            CSteamAchievements.GetStatFloat("MaxDurInAir", ref m_maxDurations[(int)Durations.InAir]);
            CSteamAchievements.GetStatFloat("MaxDurBlock", ref m_maxDurations[(int)Durations.Block]);
            CSteamAchievements.GetStatFloat("MaxDurSlam", ref m_maxDurations[(int)Durations.Slam]);
            CSteamAchievements.GetStatFloat("MaxDurBoost", ref m_maxDurations[(int)Durations.Boost]);
            CSteamAchievements.GetStatFloat("MaxDurCharge", ref m_maxDurations[(int)Durations.Charge]);
            CSteamAchievements.GetStatFloat("MaxDurCling", ref m_maxDurations[(int)Durations.Cling]);

            // points
            CSteamAchievements.GetStatInt("TotalBanked", ref m_counts[(int)Counts.BankedPoints]);
            // The lifetime point totals are ints in m_counts. Their averages are stored separately
            // as floats.
            CSteamAchievements.GetStatFloat("AvgBanked", ref m_averageBankedPoints);
            CSteamAchievements.GetStatInt("TotalAbsorbed", ref m_counts[(int)Counts.AbsorbedPoints]);
            CSteamAchievements.GetStatFloat("AvgAbsorbed", ref m_averageAbsorbedPoints);
            CSteamAchievements.GetStatInt("TotalLost", ref m_counts[(int)Counts.PointsLost]);
            CSteamAchievements.GetStatFloat("AvgLost", ref m_averageLostPoints);
        }

        /// <summary>
        /// Does nothing unless Steam initialised, so in that case the local file is the only
        /// record. The key names and array slots must match GetSteamStats exactly, or a value sent
        /// under one key is read back into a different counter.
        /// </summary>
        public void SetSteamStats()
        {
            if (CSteamAchievements.InitSuccess)
            {
                CSteamAchievements.SetStatInt("NumDMGames", m_counts[(int)Counts.DMPlay]);
                CSteamAchievements.SetStatInt("NumDMWins", m_counts[(int)Counts.DMWin]);
                CSteamAchievements.SetStatInt("NumLUGames", m_counts[(int)Counts.LUPlay]);
                CSteamAchievements.SetStatInt("NumLUWins", m_counts[(int)Counts.LUWin]);
                CSteamAchievements.SetStatInt("NumCTFGames", m_counts[(int)Counts.CTFPlay]);
                CSteamAchievements.SetStatInt("NumCTFWins", m_counts[(int)Counts.CTFWin]);
                CSteamAchievements.SetStatInt("NumNNBGames", m_counts[(int)Counts.NNBPlay]);
                CSteamAchievements.SetStatInt("NumNNBWins", m_counts[(int)Counts.NNBWin]);
                CSteamAchievements.SetStatInt("NumTDMGames", m_counts[(int)Counts.TDMPlay]);
                CSteamAchievements.SetStatInt("NumTDMWins", m_counts[(int)Counts.TDMWin]);
                CSteamAchievements.SetStatInt("NumAttacks", m_counts[(int)Counts.Attack]);
                CSteamAchievements.SetStatInt("NumKills", m_counts[(int)Counts.Kill]);
                CSteamAchievements.SetStatInt("NumFlameKills", m_counts[(int)Counts.FlameKill]);
                CSteamAchievements.SetStatInt("NumStealthKills", m_counts[(int)Counts.StealthKill]);
                CSteamAchievements.SetStatInt("NumBlocks", m_counts[(int)Counts.BlockedEnemy]);
                CSteamAchievements.SetStatInt("NumMeltdowns", m_counts[(int)Counts.Detonation]);
                CSteamAchievements.SetStatInt("NumMeltKills", m_counts[(int)Counts.ExplodeKill]);
                CSteamAchievements.SetStatInt("NumJumps", m_counts[(int)Counts.Jump]);
                CSteamAchievements.SetStatInt("NumDashes", m_counts[(int)Counts.Dash]);
                CSteamAchievements.SetStatInt("NumSlams", m_counts[(int)Counts.Slam]);
                CSteamAchievements.SetStatInt("NumDeaths", m_counts[(int)Counts.Death]);
                CSteamAchievements.SetStatInt("NumFlameDeaths", m_counts[(int)Counts.FlameDeath]);
                CSteamAchievements.SetStatInt("NumStealthDeaths", m_counts[(int)Counts.StealthDeath]);
                CSteamAchievements.SetStatInt("NumExplodeDeaths", m_counts[(int)Counts.ExplodeDeath]);
                CSteamAchievements.SetStatInt("NumBlockeds", m_counts[(int)Counts.Blocked]);
                CSteamAchievements.SetStatInt("NumRepels", m_counts[(int)Counts.Repelled]);
                CSteamAchievements.SetStatInt("NumPUPStealth", m_counts[(int)Counts.PowerupStealth]);
                CSteamAchievements.SetStatInt("NumPUPFlame", m_counts[(int)Counts.PowerupFlameSword]);
                CSteamAchievements.SetStatInt("NumPUPShield", m_counts[(int)Counts.PowerupShield]);
                CSteamAchievements.SetStatInt("NumPUPChain", m_counts[(int)Counts.PowerupChainDetonation]);
                CSteamAchievements.SetStatInt("NumFlagCap", m_counts[(int)Counts.FlagCapture]);
                CSteamAchievements.SetStatInt("NumFlagRet", m_counts[(int)Counts.FlagReturn]);
                CSteamAchievements.SetStatInt("NumLUTag", m_counts[(int)Counts.LightenCap]);
                CSteamAchievements.SetStatInt("NumBotKills", m_counts[(int)Counts.BotzillaKill]);
                CSteamAchievements.SetStatInt("NumNinjaKills", m_counts[(int)Counts.NinjaKill]);

                CSteamAchievements.SetStatInt("TrackAttacks", m_maxTrackingCounts[(int)Counts.Attack]);
                CSteamAchievements.SetStatInt("TrackKills", m_maxTrackingCounts[(int)Counts.Kill]);
                CSteamAchievements.SetStatInt("TrackFlameKills", m_maxTrackingCounts[(int)Counts.FlameKill]);
                CSteamAchievements.SetStatInt("TrackStealthKills", m_maxTrackingCounts[(int)Counts.StealthKill]);
                CSteamAchievements.SetStatInt("TrackBlocks", m_maxTrackingCounts[(int)Counts.BlockedEnemy]);
                CSteamAchievements.SetStatInt("TrackMeltKills", m_maxTrackingCounts[(int)Counts.ExplodeKill]);
                CSteamAchievements.SetStatInt("TrackJumps", m_maxTrackingCounts[(int)Counts.Jump]);
                CSteamAchievements.SetStatInt("TrackDashes", m_maxTrackingCounts[(int)Counts.Dash]);
                CSteamAchievements.SetStatInt("TrackSlams", m_maxTrackingCounts[(int)Counts.Slam]);
                CSteamAchievements.SetStatInt("TrackBlockeds", m_maxTrackingCounts[(int)Counts.Blocked]);
                CSteamAchievements.SetStatInt("TrackRepels", m_maxTrackingCounts[(int)Counts.Repelled]);
                CSteamAchievements.SetStatInt("TrackPUPStealth", m_maxTrackingCounts[(int)Counts.PowerupStealth]);
                CSteamAchievements.SetStatInt("TrackPUPFlame", m_maxTrackingCounts[(int)Counts.PowerupFlameSword]);
                CSteamAchievements.SetStatInt("TrackPUPShield", m_maxTrackingCounts[(int)Counts.PowerupShield]);
                CSteamAchievements.SetStatInt("TrackPUPChain", m_maxTrackingCounts[(int)Counts.PowerupChainDetonation]);
                CSteamAchievements.SetStatInt("TrackFlagCap", m_maxTrackingCounts[(int)Counts.FlagCapture]);
                CSteamAchievements.SetStatInt("TrackFlagRet", m_maxTrackingCounts[(int)Counts.FlagReturn]);

                CSteamAchievements.SetStatInt("MatchAttacks", m_maxMatchCounts[(int)Counts.Attack]);
                CSteamAchievements.SetStatInt("MatchKills", m_maxMatchCounts[(int)Counts.Kill]);
                CSteamAchievements.SetStatInt("MatchFlameKills", m_maxMatchCounts[(int)Counts.FlameKill]);
                CSteamAchievements.SetStatInt("MatchStealthKills", m_maxMatchCounts[(int)Counts.StealthKill]);
                CSteamAchievements.SetStatInt("MatchBlocks", m_maxMatchCounts[(int)Counts.BlockedEnemy]);
                CSteamAchievements.SetStatInt("MatchMeltdowns", m_maxMatchCounts[(int)Counts.Detonation]);
                CSteamAchievements.SetStatInt("MatchMeltKills", m_maxMatchCounts[(int)Counts.ExplodeKill]);
                CSteamAchievements.SetStatInt("MatchJumps", m_maxMatchCounts[(int)Counts.Jump]);
                CSteamAchievements.SetStatInt("MatchDashes", m_maxMatchCounts[(int)Counts.Dash]);
                CSteamAchievements.SetStatInt("MatchSlams", m_maxMatchCounts[(int)Counts.Slam]);
                CSteamAchievements.SetStatInt("MatchDeaths", m_maxMatchCounts[(int)Counts.Death]);
                CSteamAchievements.SetStatInt("MatchFlameDeaths", m_maxMatchCounts[(int)Counts.FlameDeath]);
                CSteamAchievements.SetStatInt("MatchStealthDeaths", m_maxMatchCounts[(int)Counts.StealthDeath]);
                CSteamAchievements.SetStatInt("MatchExplodeDeaths", m_maxMatchCounts[(int)Counts.ExplodeDeath]);
                CSteamAchievements.SetStatInt("MatchBlockeds", m_maxMatchCounts[(int)Counts.Blocked]);
                CSteamAchievements.SetStatInt("MatchRepels", m_maxMatchCounts[(int)Counts.Repelled]);
                CSteamAchievements.SetStatInt("MatchPUPStealth", m_maxMatchCounts[(int)Counts.PowerupStealth]);
                CSteamAchievements.SetStatInt("MatchPUPFlame", m_maxMatchCounts[(int)Counts.PowerupFlameSword]);
                CSteamAchievements.SetStatInt("MatchPUPShield", m_maxMatchCounts[(int)Counts.PowerupShield]);
                CSteamAchievements.SetStatInt("MatchPUPChain", m_maxMatchCounts[(int)Counts.PowerupChainDetonation]);
                CSteamAchievements.SetStatInt("MatchFlagCap", m_maxMatchCounts[(int)Counts.FlagCapture]);
                CSteamAchievements.SetStatInt("MatchFlagRet", m_maxMatchCounts[(int)Counts.FlagReturn]);
                CSteamAchievements.SetStatInt("MatchLUTag", m_maxMatchCounts[(int)Counts.LightenCap]);
                CSteamAchievements.SetStatInt("MatchBotKills", m_maxMatchCounts[(int)Counts.BotzillaKill]);
                CSteamAchievements.SetStatInt("MatchNinjaKills", m_maxMatchCounts[(int)Counts.NinjaKill]);

                CSteamAchievements.SetStatInt("MaxAbsorbed", m_maxTrackingCounts[(int)Counts.AbsorbedPoints]);
                CSteamAchievements.SetStatInt("MaxBanked", m_maxTrackingCounts[(int)Counts.BankedPoints]);
                CSteamAchievements.SetStatInt("MaxMultiplier", m_maxTrackingCounts[(int)Counts.Multiplier]);
                CSteamAchievements.SetStatInt("MaxExplosionChain", m_maxTrackingCounts[(int)Counts.ExplodeChain]);
                CSteamAchievements.SetStatInt("MaxPointsLost", m_maxTrackingCounts[(int)Counts.PointsLost]);

                CSteamAchievements.SetStatFloat("MaxSpeed", m_maxDurations[(int)Durations.Speed]);

                CSteamAchievements.SetStatFloat("DurIdle", m_totalDurations[(int)Durations.Idle]);
                CSteamAchievements.SetStatFloat("DurRun", m_totalDurations[(int)Durations.Run]);
                CSteamAchievements.SetStatFloat("DurInAir", m_totalDurations[(int)Durations.InAir]);
                CSteamAchievements.SetStatFloat("DurBlock", m_totalDurations[(int)Durations.Block]);
                CSteamAchievements.SetStatFloat("DurSlam", m_totalDurations[(int)Durations.Slam]);
                CSteamAchievements.SetStatFloat("DurBoost", m_totalDurations[(int)Durations.Boost]);
                CSteamAchievements.SetStatFloat("DurCharge", m_totalDurations[(int)Durations.Charge]);
                CSteamAchievements.SetStatFloat("DurCling", m_totalDurations[(int)Durations.Cling]);

                CSteamAchievements.SetStatFloat("MaxDurIdle", m_maxDurations[(int)Durations.Idle]);
                CSteamAchievements.SetStatFloat("MaxDurRun", m_maxDurations[(int)Durations.Run]);
                CSteamAchievements.SetStatFloat("MaxDurInAir", m_maxDurations[(int)Durations.InAir]);
                CSteamAchievements.SetStatFloat("MaxDurBlock", m_maxDurations[(int)Durations.Block]);
                CSteamAchievements.SetStatFloat("MaxDurSlam", m_maxDurations[(int)Durations.Slam]);
                CSteamAchievements.SetStatFloat("MaxDurBoost", m_maxDurations[(int)Durations.Boost]);
                CSteamAchievements.SetStatFloat("MaxDurCharge", m_maxDurations[(int)Durations.Charge]);
                CSteamAchievements.SetStatFloat("MaxDurCling", m_maxDurations[(int)Durations.Cling]);
                
                // points
                CSteamAchievements.SetStatInt("TotalBanked", m_counts[(int)Counts.BankedPoints]);
                // Submits this match's banked points against its detonation count, then reads the
                // average Steam keeps back into the local field. For example, 120 points banked
                // over 4 detonations submits 120 and 4. The same pattern follows for absorbed
                // points per kill and lost points per death. Because these read m_matchCounts,
                // this method has to run before MatchEnd or Quit clears them.
                CSteamAchievements.UpdateAvgRateStat("AvgBanked", (float)m_matchCounts[(int)Counts.BankedPoints], (double)m_matchCounts[(int)Counts.Detonation]);
                CSteamAchievements.GetStatFloat("AvgBanked", ref m_averageBankedPoints);

                CSteamAchievements.SetStatInt("TotalAbsorbed", m_counts[(int)Counts.AbsorbedPoints]);
                CSteamAchievements.UpdateAvgRateStat("AvgAbsorbed", (float)m_matchCounts[(int)Counts.AbsorbedPoints], (double)m_matchCounts[(int)Counts.Kill]);
                CSteamAchievements.GetStatFloat("AvgAbsorbed", ref m_averageAbsorbedPoints);

                CSteamAchievements.SetStatInt("TotalLost", m_counts[(int)Counts.PointsLost]);
                CSteamAchievements.UpdateAvgRateStat("AvgLost", (float)m_matchCounts[(int)Counts.PointsLost], (double)m_matchCounts[(int)Counts.Death]);
                CSteamAchievements.GetStatFloat("AvgLost", ref m_averageLostPoints);

                // leaderboard updates
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[0], m_counts[(int)Counts.CTFWin], null, 0);
                // Leaderboard indices 0 to 4 take the lifetime win totals in the same mode order
                // as IncrementWinCount.
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[1], m_counts[(int)Counts.DMWin], null, 0);
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[2], m_counts[(int)Counts.LUWin], null, 0);
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[3], m_counts[(int)Counts.NNBWin], null, 0);
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[4], m_counts[(int)Counts.TDMWin], null, 0);

                // Indices 5 to 8 take the lifetime totals of banked points, explosion kills,
                // detonations and kills.
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[5], m_counts[(int)Counts.BankedPoints], null, 0);
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[6], m_counts[(int)Counts.ExplodeKill], null, 0);
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[7], m_counts[(int)Counts.Detonation], null, 0);
                CSteamAchievements.UploadLeaderboardScore(PSConstants.g_leaderboards[8], m_counts[(int)Counts.Kill], null, 0);

                // Every Set call above only changes values held locally by the Steam wrapper. This
                // call is the step that stores them, so it must stay last.
                CSteamAchievements.StoreStats();
            }
        }
	}
}
