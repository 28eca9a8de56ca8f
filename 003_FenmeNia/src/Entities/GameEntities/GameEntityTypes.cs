using System.Collections.Generic;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// Octant of a child node: P/M is the upper/lower half on X, Y and Z in turn; XP, YP and ZP
    /// take the upper half on that axis only.
    /// </summary>
    public enum NodeLocation
    {
        MMM,
        XP,
        YP,
        ZP,
        PPM,
        PMP,
        MPP,
        PPP
    }

    /// <summary>
    /// Octree node while the mesh-part octree is built.
    /// </summary>
    internal class RenderingBuildNode
    {
        public CollisionAxisAlignedBox box;
        public int childType;
        public List<ushort> childNodeIndices = new List<ushort>();
        public List<ushort> meshIndices = new List<ushort>();
    }

    public static class ActionStateHelper
    {
        /// <summary>
        /// True when any of the tested states is set.
        /// </summary>
        public static bool Test(this ActionStates actions, ActionStates test)
        {
            return (actions & test) != 0;
        }
    }
}
