/*
 * Holds one team's member IDs, its colour, its banked and unbanked scores and a queue of pending
 * team-change requests as byte IDs. Teams compare by unbanked score alone, so sorting a list of
 * them puts the highest unbanked score first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PlainSight
{
    public class PSTeam : IComparable
    {
        private List<byte> teamMembers;

        /// <summary>
        /// Returns the live list itself, so any change a caller makes to it bypasses AddMember's
        /// duplicate check.
        /// </summary>
        public List<byte> TeamMembers
        {
            get { return teamMembers; }
        }
        
        /// <summary>
        /// Set only in the constructor; the property has no setter, so the colour is fixed for the
        /// team's lifetime.
        /// </summary>
        private Vector4 m_teamColour;

        public Vector4 TeamColour
        {
            get { return m_teamColour; }
        }

        private float unbankedScore;

        public float UnbankedScore
        {
            get { return unbankedScore; }
            set { unbankedScore = value; }
        }
        private float bankedScore;

        public float BankedScore
        {
            get { return bankedScore; }
            set { bankedScore = value; }
        }
        

        public Queue<byte> TeamChangeRequests;

        public PSTeam(Vector4 teamColour)
        {
            TeamChangeRequests = new Queue<byte>();
            teamMembers = new List<byte>();
            m_teamColour = teamColour;
        }

        /// <summary>
        /// Adding an ID that is already present does nothing, so each ID appears at most once.
        /// </summary>
        public void AddMember(byte memberID)
        {
            if (!teamMembers.Contains(memberID))
            {
                teamMembers.Add(memberID);
            }
        }

        public void RemoveMember(byte memberID)
        {
            if (teamMembers.Contains(memberID))
            {
                teamMembers.Remove(memberID);
            }
        }

        /// <summary>
        /// Order is reversed: with A at 10 and B at 5, A.CompareTo(B) returns -1, so A sorts ahead
        /// of B. Banked score plays no part, and obj must be a PSTeam or the cast throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            PSTeam r = (PSTeam)obj;

            if (r.UnbankedScore > UnbankedScore)
            {
                return 1;
            }
            else if (r.UnbankedScore < UnbankedScore)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }
}
