/*
 * Sorts mesh parts into a sparse octree and answers box and frustum overlap queries against it.
 * Build takes the union of all part bounds as the root box. It walks each part down into the first
 * of eight child octants that fully holds it, creating child nodes only when first needed. It then
 * flattens the build nodes into an index-linked array with node 0 as root. Both queries walk that
 * array breadth-first through the shared nodeStack, so they must not run at the same time on one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenmeNia.Entities.CollisionShapes;
using Microsoft.Xna.Framework;

namespace FenmeNia.Entities.GameEntities
{
    public class MeshPartOctree
    {
        /// <summary>
        /// Owned parts. Every index stored in a node points into this array, so replacing it
        /// through MeshParts needs a fresh Build.
        /// </summary>
        private MeshPartEntity[] meshParts;
        private CollisionAxisAlignedBox rootNodeBox;
        /// <summary>
        /// Static scratch written by CreateChildBox and set to null at the end of Build; it is
        /// shared by every instance.
        /// </summary>
        private static CollisionAxisAlignedBox result;
        private RenderingOctreeNode[] nodes;
        /// <summary>
        /// Work queue for the queries, sized to the node count in Build. Each node has one parent
        /// and is queued at most once per query, so it never needs more slots.
        /// </summary>
        private ushort[] nodeStack;

        #region Properties

        public ushort MeshPartCount
        {
            get { return (ushort)meshParts.Length; }
        }

        public MeshPartEntity[] MeshParts
        {
            get { return meshParts; }
            set { meshParts = value; }
        }
        #endregion

        public MeshPartOctree()
        {
        }

        /// <summary>
        /// Builds at once, so the array must be non-null. The parameterless constructor leaves
        /// everything empty until MeshParts is set and Build is called.
        /// </summary>
        public MeshPartOctree(MeshPartEntity[] meshes)
        {
            meshParts = meshes;
            Build();
        }

        public void Build()
        {
            // find outer bounding AABox
            rootNodeBox = new CollisionAxisAlignedBox( new Vector3( float.PositiveInfinity ),
                                                                new Vector3( float.NegativeInfinity ) );
            // Starting from min +∞ and max −∞ lets the first part set both corners. With no parts
            // the box stays inverted and the tree ends up as a lone empty root.
            for ( int i = 0; i < meshParts.Length; i++ )
            {
                rootNodeBox.Min = Vector3.Min( rootNodeBox.Min, meshParts[i].BoundingAABox.Min );
                rootNodeBox.Max = Vector3.Max( rootNodeBox.Max, meshParts[i].BoundingAABox.Max );
            }
            List<RenderingBuildNode> buildNodes = new List<RenderingBuildNode>();
            buildNodes.Add( new RenderingBuildNode() );
            buildNodes[0].box = rootNodeBox;
            CollisionAxisAlignedBox[] childCreatedBoxes = new CollisionAxisAlignedBox[8];
            for ( ushort i = 0; i < meshParts.Length; i++ )
            {
                ushort currentNodeIndex = 0;
                CollisionAxisAlignedBox currentNodeBox = rootNodeBox;
                // Descends while the current node box fully contains the part, so a part rests at
                // the deepest node whose octant holds it whole.
                while ( currentNodeBox.Contains( meshParts[i].BoundingAABox ) == ContainmentType.Contains )
                {
                    int containingChild = -1;
                    // Octants are tried in NodeLocation order and the first that fully contains
                    // the part wins, which decides placement where the widened children overlap at
                    // the split planes.
                    for ( ushort child = 0; child < 8; child++ )
                    {
                        childCreatedBoxes[child] = CreateChildBox( currentNodeBox, (NodeLocation)child );
                        if ( childCreatedBoxes[child].Contains( meshParts[i].BoundingAABox ) == ContainmentType.Contains )
                        {
                            containingChild = child;
                            break;
                        }
                    }
                    if ( containingChild == -1 )
                    {
                        // no child box contains this mesh entirely
                        buildNodes[currentNodeIndex].meshIndices.Add( i );
                        break;
                    }

                    // find out if current childnodes already create the containingChild node
                    int childNodeIndex = -1;
                    // Looks for an existing child of the same octant so each octant gets one node
                    // per parent; childNodeIndex is a position in childNodeIndices, not a node
                    // index.
                    for ( ushort index = 0; index < buildNodes[currentNodeIndex].childNodeIndices.Count; index++ )
                    {
                        if ( buildNodes[buildNodes[currentNodeIndex].childNodeIndices[index]].childType == containingChild )
                        {
                            childNodeIndex = index;
                            break;
                        }
                    }
                    if ( childNodeIndex == -1 )
                    {
                        // The new node's list index becomes the current node. Example: with nodes
                        // 0 and 1 already built, the new child is node 2, and 2 is appended to its
                        // parent's child list.
                        RenderingBuildNode parentNode = buildNodes[currentNodeIndex];
                        RenderingBuildNode newNode = new RenderingBuildNode();
                        newNode.childType = containingChild;
                        newNode.box = childCreatedBoxes[containingChild];
                        buildNodes.Add( newNode );
                        currentNodeIndex = (ushort)( buildNodes.Count - 1 );
                        currentNodeBox = childCreatedBoxes[containingChild];
                        parentNode.childNodeIndices.Add( currentNodeIndex );
                    }
                    else
                    {
                        currentNodeIndex = buildNodes[currentNodeIndex].childNodeIndices[childNodeIndex];
                        currentNodeBox = childCreatedBoxes[containingChild];
                    }
                }
            }

            // List positions become array indices, so node 0 stays the root and the stored child
            // indices stay valid.
            nodes = new RenderingOctreeNode[buildNodes.Count];
            nodeStack = new ushort[buildNodes.Count];
            for ( ushort i = 0; i < nodes.Length; i++ )
            {
                nodes[i].nodeIndices = new ushort[buildNodes[i].childNodeIndices.Count];
                for ( ushort j = 0; j < nodes[i].nodeIndices.Length; j++ )
                {
                    nodes[i].nodeIndices[j] = buildNodes[i].childNodeIndices[j];
                }
                nodes[i].meshPartIndices = new ushort[buildNodes[i].meshIndices.Count];
                buildNodes[i].meshIndices.CopyTo( nodes[i].meshPartIndices );
                nodes[i].box = buildNodes[i].box;
            }
            buildNodes = null;
            result = null;
        }

        private CollisionAxisAlignedBox CreateChildBox( CollisionAxisAlignedBox parent, NodeLocation location )
        {
            // Each child is half the parent on every axis; unitIndex picks the lower (0) or upper
            // (1) half per axis.
            Vector3 halfParentLengths = 0.5f * ( parent.Max - parent.Min );
            Vector3 unitIndex = new Vector3();
            switch ( location )
            {
                case NodeLocation.PPP:
                    unitIndex = new Vector3( 1, 1, 1 );
                    break;
                case NodeLocation.PPM:
                    unitIndex = new Vector3( 1, 1, 0 );
                    break;
                case NodeLocation.PMP:
                    unitIndex = new Vector3( 1, 0, 1 );
                    break;
                case NodeLocation.XP:
                    unitIndex = new Vector3( 1, 0, 0 );
                    break;
                case NodeLocation.MPP:
                    unitIndex = new Vector3( 0, 1, 1 );
                    break;
                case NodeLocation.YP:
                    unitIndex = new Vector3( 0, 1, 0 );
                    break;
                case NodeLocation.ZP:
                    unitIndex = new Vector3( 0, 0, 1 );
                    break;
                case NodeLocation.MMM:
                    unitIndex = new Vector3( 0, 0, 0 );
                    break;
            }

            // Example: parent Min (0,0,0), Max (8,8,8) and unitIndex (1,0,1) give Min (4,0,4) and
            // Max (8,4,8) before widening.
            Vector3 newMin = parent.Min + new Vector3( unitIndex.X * halfParentLengths.X,
                                                        unitIndex.Y * halfParentLengths.Y,
                                                        unitIndex.Z * halfParentLengths.Z );
            Vector3 newMax = newMin + halfParentLengths;
            result = new CollisionAxisAlignedBox( newMin, newMax );
            // Widens the child by 1e-5 of the half-extent on every side so neighbouring children
            // overlap slightly; in the example above X spans 3.99996 to 8.00004.
            float epsilon = 1e-5f;
            result.Min = result.Min - ( epsilon * halfParentLengths );
            result.Max = result.Max + ( epsilon * halfParentLengths );
            return result;
        }

        public MeshPartEntity GetMesh( int index )
        {
            return meshParts[index];
        }

        /// <summary>
        /// Recursively appends the part indices of a node and of every descendant, depth-first, to
        /// the caller's list.
        /// </summary>
        void GetMeshPartsInNode( ushort nodeIndex, ref List<ushort> meshPartIndices )
        {
            meshPartIndices.AddRange( nodes[nodeIndex].meshPartIndices );

            for ( ushort count = (ushort)nodes[nodeIndex].nodeIndices.Length, i = 0; i < count; i++ )
            {
                ushort node = nodes[nodeIndex].nodeIndices[i];
                GetMeshPartsInNode( node, ref meshPartIndices );
            }

        }

        /// <summary>
        /// Writes up to meshes.Length overlapping part indices into the caller's array and returns
        /// how many were written; further hits are dropped. A node's children are queued only when
        /// its own box overlaps the query box, which prunes whole subtrees.
        /// </summary>
        public ushort GetMeshesIntersectingAABox( ref ushort[] meshes, ref CollisionAxisAlignedBox box )
        {
            if ( nodes.Length == 0 )
                return 0;

            // stackTop is the next node to read and stackNext the next free slot, so the loop is a
            // first-in-first-out walk from the root in slot 0.
            ushort stackTop = 0, stackNext = 1;
            nodeStack[0] = 0;
            ushort numMeshes = 0;
            while ( stackTop < stackNext )
            {
                ushort index = nodeStack[stackTop++];
                if ( nodes[index].box.Contains( box ) != ContainmentType.Disjoint )
                {
                    for ( ushort i = 0; i < nodes[index].meshPartIndices.Length; i++ )
                    {
                        // Each part in an overlapping node is tested against its own bounds, since
                        // a node box can overlap the query while its parts do not.
                        if ( meshParts[nodes[index].meshPartIndices[i]].BoundingAABox.Contains( box ) != ContainmentType.Disjoint )
                        {
                            if ( numMeshes < meshes.Length )
                                meshes[numMeshes++] = nodes[index].meshPartIndices[i];
                        }
                    }
                    for ( ushort count = (ushort)nodes[index].nodeIndices.Length, i = 0; i < count; i++ )
                    {
                        nodeStack[stackNext++] = nodes[index].nodeIndices[i];
                    }
                }
            }

            return numMeshes;
        }

        /// <summary>
        /// Appends visible part indices without clearing the list. Returns false only when there
        /// are no nodes, and true even if nothing was added.
        /// </summary>
        public bool GetMeshesIntersectingFrustum( ref List<ushort> visibleMeshIndices,
                                                    ref CollisionFrustum frustum )
        {
            if ( nodes.Length == 0 )
                return false;

            UInt16 stackTop = 0, stackNext = 1;
            nodeStack[0] = 0;
            while ( stackTop < stackNext )
            {
                ushort index = nodeStack[stackTop++];
                if ( frustum.Contains( nodes[index].box ) != ContainmentType.Disjoint )
                {
                    for ( ushort i = 0; i < nodes[index].meshPartIndices.Length; i++ )
                    {
                        if ( frustum.Contains( meshParts[nodes[index].meshPartIndices[i]].BoundingAABox ) != ContainmentType.Disjoint )
                        {
                            visibleMeshIndices.Add( nodes[index].meshPartIndices[i] );
                        }
                    }
                    for ( ushort count = (ushort)nodes[index].nodeIndices.Length, i = 0; i < count; i++ )
                    {
                        nodeStack[stackNext++] = nodes[index].nodeIndices[i];
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the part count, then each part. The tree itself is not stored, because
        /// LoadFromFile rebuilds it through the constructor.
        /// </summary>
        public void SaveToFile( System.IO.BinaryWriter writer )
        {
            writer.Write( meshParts.Length );
            for ( int i = 0; i < meshParts.Length; i++ )
            {
                meshParts[i].SaveToFile( writer );
            }
        }

        public static MeshPartOctree LoadFromFile( System.IO.BinaryReader reader )
        {
            MeshPartEntity[] m = new MeshPartEntity[reader.ReadInt32()];
            for ( int i = 0; i < m.Length; i++ )
            {
                m[i] = MeshPartEntity.LoadFromFile( reader );
            }
            return new MeshPartOctree(m);
        }

        /// <summary>
        /// Unloads each part and drops all arrays. The instance then needs new MeshParts and a
        /// Build before any query.
        /// </summary>
        public void Unload()
        {
            nodes = null;
            for ( int i = 0; i < meshParts.Length; i++ )
                meshParts[i].Unload();
            meshParts = null;
            rootNodeBox = null;
            nodeStack = null;
        }
    }
}
