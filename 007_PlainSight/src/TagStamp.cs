/*
 * Per-tag value record holding a team, a last-tagged time, a score and a Vector4 colour.
 */
using Microsoft.Xna.Framework;

namespace PlainSight
{
    public struct TagStamp
    {
        public byte Team;
        public double LastTagged;
        public float Score;
        public Vector4 Colour;
    }
}
