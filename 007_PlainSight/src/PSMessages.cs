/*
 * Builds the messages the host sends to peers. Each encoder takes a fresh buffer from the peer and
 * writes a NetworkOperations code as its first byte. It then writes that operation's fields in a
 * fixed order, which the reader must follow exactly. The initial client message carries the game
 * settings, the joining player's slot and team, and the round timing. It then lists every other
 * occupied player slot and every resting active power-up, each list preceded by its count. The
 * encoders only return buffers; sending is left to the caller.
 */
using Lidgren.Network;
using Lidgren.Network.Xna;

using FenmeNia;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;

namespace PlainSight
{
    /// <summary>
    /// Represents in-game messages sent between peers
    /// </summary>
    public static class PSMessages
    {
        /// <summary>
        /// Encodes the initialisation details for a new client and writes them
        /// into the outputBuffer for transmission
        /// </summary>
        public static NetBuffer EncodeInitialiseClient(PSServer server, byte playerIndex)
        {
            NetBuffer outBuffer = NetManager.Instance.Peer.CreateBuffer();
            outBuffer.Write((byte)NetworkOperations.InitialiseClient);
            outBuffer.Write(NetManager.Instance.GameInfo.CurrentMapName);
            outBuffer.Write(playerIndex);
            outBuffer.Write(CurrentGame.GameScreen.Characters[playerIndex].TeamID);
            outBuffer.Write((byte)server.RoundStatus);
            // Sends the elapsed round time as a float rather than the host's absolute start time.
            outBuffer.Write((float)(PSTime.Now - server.RoundStarted));
            outBuffer.Write((float)server.RoundLength);
            outBuffer.Write(NetManager.Instance.GameInfo.MaxScore);
            outBuffer.Write(NetManager.Instance.GameInfo.MaxPowerups);
            outBuffer.Write(NetManager.Instance.GameInfo.OneHitKills);
            NetManager.Instance.GameInfo.Encode(outBuffer);

            // Count up elegible players to join
            byte otherPlayerCount = 0;
            for (byte i=0; i<server.Players.Length; i++)
            {
                if (server.Players[i] != null && i != playerIndex)
                    otherPlayerCount++;
            }

            // Work out total score
            float totalScore = 0.0f;
            for (byte i = 0; i < server.Players.Length; i++)
            {
                if (server.Players[i] != null && i != playerIndex)
                    totalScore += server.Players[i].Character.BankedScore;
            }

            // Calculate average
            float avgScore = (float)otherPlayerCount;
            // Guards the division when the joiner is alone: 0 total over 1 gives an average of 0
            // instead of NaN.
            if (avgScore == 0)
                avgScore = 1;
            float averageScore = totalScore / avgScore;
            // The average is truncated to an int; for example, banked scores of 10 and 15 average
            // 12.5, which is sent as 12.
            outBuffer.Write((int)averageScore);
            // The count comes before the records and uses the same condition as the loop below, so
            // the count matches the number of records written.
            outBuffer.Write(otherPlayerCount);

            for (byte i = 0; i < server.Players.Length; i++)
            {
                if (server.Players[i] != null && i != playerIndex)
                {
                    // Each record holds the slot index, team, name, weapon ID, hat ID and the
                    // IsPlayerControlled flag.
                    outBuffer.Write(i);
                    outBuffer.Write(server.Players[i].Character.TeamID);
                    outBuffer.Write(server.Players[i].Character.Name);
                    outBuffer.Write(server.Players[i].Character.weaponID);
                    outBuffer.Write(server.Players[i].Character.hatID);
                    outBuffer.Write(server.Players[i].Character.IsPlayerControlled);
                }
            }

            // Send power up details
            otherPlayerCount = 0;

            // Count out the powerups
            for (byte i = 0; i < Level.Instance.PowerUps.Length; i++)
            {
                // Only power-ups that exist, are active and are not moving are counted, and the
                // player-count variable is reused to hold this count.
                if (Level.Instance.PowerUps[i] != null && Level.Instance.PowerUps[i].IsActive && !Level.Instance.PowerUps[i].IsMoving)
                    otherPlayerCount++;
            }
            outBuffer.Write(otherPlayerCount);

            for (byte i = 0; i < Level.Instance.PowerUps.Length; i++)
            {
                if (Level.Instance.PowerUps[i] != null && Level.Instance.PowerUps[i].IsActive && !Level.Instance.PowerUps[i].IsMoving)
                {
                    outBuffer.Write(i);
                    // Each power-up record is its index followed by its position, written at half
                    // precision.
                    outBuffer.WriteHalfPrecision(Level.Instance.PowerUps[i].actualState.Position);
                }
            }

            return outBuffer;
        }

        /// <summary>
        /// Encodes a client new player add into the outputBuffer
        /// </summary>
        public static NetBuffer EncodeAddPlayer(PSServerCharacter character)
        {
            NetBuffer outBuffer = NetManager.Instance.Peer.CreateBuffer();
            outBuffer.Write((byte)NetworkOperations.AddPlayer);
            // Writes the same per-player fields, in the same order, as each player record in the
            // initial client message.
            outBuffer.Write(character.PlayerIndex);
            outBuffer.Write(character.TeamID);
            outBuffer.Write(character.Character.Name);
            outBuffer.Write(character.Character.weaponID);
            outBuffer.Write(character.Character.hatID);
            outBuffer.Write(character.Character.IsPlayerControlled);
            return outBuffer;
        }

        /// <summary>
        /// Encodes a client's notification simulating the removal of a player and writes it into the outputBuffer
        /// for transmission
        /// </summary>
        public static NetBuffer EncodeRemovePlayer(byte playerIndex, bool wasKicked)
        {
            NetBuffer outBuffer = NetManager.Instance.Peer.CreateBuffer();
            outBuffer.Write((byte)NetworkOperations.RemovePlayer);
            outBuffer.Write(playerIndex);
            // This flag tells the receiver whether the player was kicked.
            outBuffer.Write(wasKicked);
            return outBuffer;
        }

        /// <summary>
        /// Encodes a client's notification of the round time and encodes it into the outputBuffer
        /// </summary>
        public static NetBuffer EncodeRoundTime(GameRoundStatus status, double roundAge, double totalRoundLength)
        {
            NetBuffer outBuffer = NetManager.Instance.Peer.CreateBuffer();
            outBuffer.Write((byte)NetworkOperations.UpdateRoundTime);
            outBuffer.Write((byte)status);
            // Both times are narrowed from double to float, matching the round fields in the
            // initial client message.
            outBuffer.Write((float)roundAge);
            outBuffer.Write((float)totalRoundLength);
            return outBuffer;
        }
    }
}
