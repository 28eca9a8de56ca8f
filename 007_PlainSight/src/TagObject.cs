using Microsoft.Xna.Framework;

using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Tag data for a mesh.
    /// </summary>
    internal class TagObject
    {
        // Seconds. Time before this stamp can be overwritten again by the team that currently owns it.
        private const double TAG_ELAPSED = 1;

        // STATE
        private TagStamp m_tagStamp;

        private ushort m_meshID;

        // ----------------------------------

        public ushort MeshID
        {
            get { return m_meshID; }
        }

        // VARIABLES AND PROPERTIES REDIRECTORS

        public bool Active { get; set; }

        private TagStamp TagStamp
        {
            get { return m_tagStamp; }
        }

        // ----------------------------------

        public TagObject(ushort meshID)
        {
            this.m_meshID = meshID;
            Clear();
        }

        public void Clear()
        {
            // These defaults mark a mesh that no team owns. Team 255 is the same value that
            // SetHiScore rejects, and the starting score of 1 must be beaten before a first tag
            // succeeds.
            m_tagStamp.Colour = new Vector4(0.04f, 0.04f, 1f, 0.75f);
            m_tagStamp.Score = 1f;
            m_tagStamp.Team = 255;
            
            // LastTagged is 0, so the cooldown check in SetHiScore never blocks here. It only
            // applies when the tagging team equals Team, and no team can be 255.
            m_tagStamp.LastTagged = 0; 


            Active = false;
        }

        // Sets the tag stamp based on a player's score and the team.
        public bool SetHiScore(byte team, float hiScore)
        {
            // Setting tag against a dead player.
            if (team == 255)
                return false;
            // The owning team can't retag within TAG_ELAPSED seconds. A different team can
            // overwrite at any time if its score is higher.
            if (team == m_tagStamp.Team && ScreenManager.TotalTime - m_tagStamp.LastTagged < TAG_ELAPSED)
                return false;

            // The comparison is strictly greater, so an equal score never takes over a mesh. The
            // timestamp is refreshed only on a successful tag.
            if (hiScore > m_tagStamp.Score)
            {
                m_tagStamp.Team = team;
                m_tagStamp.LastTagged = ScreenManager.TotalTime;

                m_tagStamp.Score = hiScore;
                m_tagStamp.Colour = PSScoring.GetColor(hiScore);

                return true;
            }
            else
                return false;
        }

        public byte GetTeam()
        {
            return TagStamp.Team;
        }

        public float GetScore()
        {
            return TagStamp.Score;
        }

        public Vector4 GetColour()
        {
            return TagStamp.Colour;
        }
    }
}
