/*
 * Keeps ranked lists of player indices and, in team play, of team ids and each team's members,
 * ordered by banked score. Add, remove and team-change calls keep membership current without
 * sorting; UpdateRankings then sorts every list in place with the two comparers and records the
 * 1-based ranks of the local player and the local team. The comparers read scores live from
 * CurrentGame.GameScreen, so rankings reflect the last UpdateRankings call.
 */
using System;
using System.Collections.Generic;

namespace PlainSight
{
    public class PSRanking
    {
        private List<byte> players;
        public List<byte> RankedPlayers { get { return players; } }
        private List<byte> teams;
        public List<byte> RankedTeams { get { return teams; } }
        /// <summary>
        /// Indexed by team id, so every TeamID used must be below GameInfo.NumberOfTeams; the team
        /// lists exist only if TeamPlay was on at construction.
        /// </summary>
        private List<byte>[] teamPlayers;
        public List<byte>[] RankedTeamPlayers { get { return teamPlayers; } }
        private byte localPlayerRank;
        public byte LocalRank { get { return localPlayerRank; } }
        private byte localTeamRank;
        public byte LocalTeamRank { get { return localTeamRank; } }

        private PSCharacterScoreComparer scoreComparer;
        private PSTeamScoreComparer teamScoreComparer;

        #region Constructors

        public PSRanking()
        {
            players = new List<byte>(NetManager.Instance.GameInfo.MaxPlayers);
            scoreComparer = new PSCharacterScoreComparer();

            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                teams = new List<byte>(NetManager.Instance.GameInfo.NumberOfTeams);
                // A new List's Capacity equals the requested size, so this array gets one member
                // list per team.
                teamPlayers = new List<byte>[teams.Capacity];

                for (int i = 0; i < teams.Capacity; i++)
                {
                    teamPlayers[i] = new List<byte>();
                }

                teamScoreComparer = new PSTeamScoreComparer();
            }
        }

        #endregion

        public bool PlayWinMusic()
        {
            // With more than 3 players a top-three finish plays the win music; otherwise only
            // first place does. LocalRank is 0 until UpdateRankings finds the local player, and 0
            // also passes both tests.
            if (players.Count > 3) return (localPlayerRank <= 3 ? true : false);
            else
                return (localPlayerRank == 1 ? true : false);
        }

        #region Player Addition

        public void AddPlayer(PSCharacter player)
        {
            if (!players.Contains(player.PlayerIndex))
                players.Add(player.PlayerIndex);

            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                // A team is added when its first player appears and is never removed, even when it
                // becomes empty.
                if (!teams.Contains(player.TeamID))
                {
                    teams.Add(player.TeamID);
                }
                if (!teamPlayers[player.TeamID].Contains(player.PlayerIndex)) teamPlayers[player.TeamID].Add(player.PlayerIndex);
            }
        }
        public void AddToTeam(PSCharacter player)
        {
            if (!teamPlayers[player.TeamID].Contains(player.PlayerIndex)) teamPlayers[player.TeamID].Add(player.PlayerIndex);
        }

        #endregion

        #region Player Removal

        public void RemovePlayer(PSCharacter player)
        {
            if (players.Contains(player.PlayerIndex))
                players.Remove(player.PlayerIndex);

            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                if (teamPlayers[player.TeamID].Contains(player.PlayerIndex)) teamPlayers[player.TeamID].Remove(player.PlayerIndex);
            }
        }

        public void RemoveFromTeam(PSCharacter player)
        {
            if (teamPlayers[player.TeamID].Contains(player.PlayerIndex)) teamPlayers[player.TeamID].Remove(player.PlayerIndex);
        }

        #endregion

        #region Team Change

        public void ChangeTeam(byte playerIndex, byte fromTeam, byte toTeam)
        {
            if (teamPlayers[fromTeam].Contains(playerIndex)) teamPlayers[fromTeam].Remove(playerIndex);
            if (!teamPlayers[toTeam].Contains(playerIndex)) teamPlayers[toTeam].Add(playerIndex);
            // The source team stays in the team ranking even if it is left empty.
            if (!teams.Contains(toTeam)) teams.Add(toTeam);
        }

        #endregion

        /// <summary>
        /// Returns the 0-based position from the last sort, unlike LocalRank, which is 1-based;
        /// byte.MaxValue means not found.
        /// </summary>
        public byte FindPlayerRank(byte playerIndex)
        {
            for (byte i = 0; i < players.Count; i++)
            {
                if (players[i] == playerIndex) return i;
            }

            return byte.MaxValue;
        }
        public byte FindTeamRank(byte teamIndex)
        {
            for (byte i = 0; i < teams.Count; i++)
            {
                if (teams[i] == teamIndex) return i;
            }
            return byte.MaxValue;
        }

        public void UpdateRankings()
        {
            players.Sort(scoreComparer);

            byte i = 0;

            // If the local player isn't in the list, localPlayerRank keeps its previous value.
            for (; i < players.Count; i++)
            {
                if (players[i] == CurrentGame.GameScreen.LocalPlayerIndex)
                {
                    localPlayerRank = (byte)(i + 1);
                    break;
                }
            }

            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                teams.Sort(teamScoreComparer);

                i = 0;

                // Every team's member list is sorted, including teams not yet in the ranking.
                for (; i < teamPlayers.Length; i++)
                {
                    teamPlayers[i].Sort(scoreComparer);
                }

                i = 0;

                for (; i < teams.Count; i++)
                {
                    if (teams[i] == CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].TeamID)
                    {
                        localTeamRank = (byte)(i + 1);
                        break;
                    }
                }
            }
        }
    }

    public class PSCharacterScoreComparer : IComparer<byte>
    {
        public PSCharacterScoreComparer()
        {
        }

        public int Compare(byte x, byte y)
        {
            // The arguments are reversed so higher banked scores come first: x with 10 and y with
            // 5 gives 5.CompareTo(10) = -1, which places x first. Ties are ordered by the lower
            // index, so the order is total.
            int result = CurrentGame.GameScreen.Characters[y].BankedScore.CompareTo(CurrentGame.GameScreen.Characters[x].BankedScore);

            if (result == 0)
            {
                result = x.CompareTo(y);
            }

            return result;
        }
    }
    public class PSTeamScoreComparer : IComparer<byte>
    {
        public PSTeamScoreComparer()
        {
        }

        public int Compare(byte x, byte y)
        {
            int result = CurrentGame.GameScreen.RuleSet.Teams[y].BankedScore.CompareTo(CurrentGame.GameScreen.RuleSet.Teams[x].BankedScore);
            if (result == 0)
            {
                result = x.CompareTo(y);

            }
            return result;
        }
    }
}
