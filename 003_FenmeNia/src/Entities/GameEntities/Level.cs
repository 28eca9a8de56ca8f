/*
 * Holds a level's collision and gameplay data: gravity shapes, spawn matrices, power-up and flag
 * spawn positions, numbered trigger points, tag-point mesh indices and an octree of mesh parts. A
 * level is built either by LevelReader through Read, which parses a model followed by
 * count-prefixed lists, or by LoadFromFile, which reads back exactly what SaveToFile writes.
 * PowerUps must be assigned before SetPowerUpParticles runs, and UpdatePowerUps only emits trails
 * and rings after that call has created the emitters. Unload and UnloadParticles drop references
 * so a level can be torn down, and the static Instance holds the shared current level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using FenmeNia.Entities.Cameras;
using FenmeNia.Graphics.Particles;

namespace FenmeNia.Entities.GameEntities
{
    public class Level
    {
        /// <summary>
        /// Backing field for Instance; one level is shared through it rather than passed around.
        /// </summary>
        private static Level instance;

        /// <summary>
        /// Spheres read from the content stream come first, followed by meshes whose names contain
        /// "gravity".
        /// </summary>
        IProximityShape[] m_gravityShapes;
        MeshPartOctree m_meshPartOctree;
        SpawnPoint[] m_spawnPoints;
        /// <summary>
        /// Both loaders reset this to 0.
        /// </summary>
        public float m_playerSpawnDistance;
        TriggerPoint[] m_triggerPoints;
        /// <summary>
        /// Sum of SurfaceArea over every mesh part placed in the octree; only Read computes it, so
        /// a level from LoadFromFile keeps the default 0.
        /// </summary>
        float m_totalSurfaceArea;
        Vector3[] m_flagSpawns;
        Vector3[] m_powerUpSpawns;
        GameObject[] m_powerUps;
        List<ZoneObject> m_zoneObjects;
        ParticleSystem m_powerUpParticles;
        ParticleEmitterRing[] m_powerUpRings; //one ring per power up, shows where a power up is waiting
        ParticleEmitter[] m_powerUpTrails; //one per power up, trail while the power up is moving
        /// <summary>
        /// One flag per power up, set once its ring has been placed at the current resting position
        /// and cleared while it moves, so the next rest places the ring again.
        /// </summary>
        bool[] m_powerUpRingPositionSet;
        /// <summary>
        /// Indices into the model's mesh list for meshes whose name contains "horse".
        /// </summary>
        ushort[] m_tagPoints;

        public SpawnPoint[] SpawnPoints
        {
            get { return m_spawnPoints; }
            set { m_spawnPoints = value; }
        }

        public Vector3[] FlagSpawns { get { return m_flagSpawns; } }

        public MeshPartOctree MeshPartOctree { get { return m_meshPartOctree; } set { m_meshPartOctree = value; } }

        public IProximityShape[] GravityShapes { get { return m_gravityShapes; } set { m_gravityShapes = value; } }

        public TriggerPoint[] TriggerPoints { get { return m_triggerPoints; } }

        public ushort[] TagPoints { get { return m_tagPoints; } }

        public float TotalSurfaceArea { get { return m_totalSurfaceArea; } set { m_totalSurfaceArea = value; } }
        public GameObject[] PowerUps { get { return m_powerUps; } set { m_powerUps = value; } }
        public List<ZoneObject> ZoneObjects { get { return m_zoneObjects; } set { m_zoneObjects = value; } }

        public Level()
        {
            
        }

        public static Level Instance { get { return instance; } set { instance = value; } }
        

        /// <summary>
        /// Stream order is the model, then gravity spheres, spawn matrices, power-up spawns, flag
        /// spawns and triggers, each list preceded by an Int32 count; the reads must stay in this
        /// order to match the content written for it.
        /// </summary>
        internal static Level Read(ContentReader input)
        {
            Level newLevel = new Level();
            newLevel.m_playerSpawnDistance = 0;
            newLevel.m_totalSurfaceArea = 0;
            AdvancedModel model = AdvancedModel.Read(input);

            List<IProximityShape> gravityList = new List<IProximityShape>();
            int count = input.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Vector3 position = input.ReadVector3();
                float size = (float)input.ReadObject<float>();
                gravityList.Add(new ProximitySphere(position, size, 1f));
            }

            count = input.ReadInt32();
            newLevel.m_spawnPoints = new SpawnPoint[count];
            for (int i = 0; i < count; i++)
            {
                // SpawnPoint is a struct filled field by field, with LastUsed starting at 0.
                SpawnPoint newSpawn;
                newSpawn.World = input.ReadMatrix();
                newSpawn.LastUsed = 0;
                newLevel.SpawnPoints[i] = newSpawn;
            }

            count = input.ReadInt32();
            newLevel.m_powerUpSpawns = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                newLevel.m_powerUpSpawns[i] = input.ReadVector3();
            }

            count = input.ReadInt32();
            newLevel.m_flagSpawns = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                newLevel.m_flagSpawns[i] = input.ReadVector3();
            }

            count = input.ReadInt32();
            newLevel.m_triggerPoints = new TriggerPoint[count];
            List<TriggerPoint> triggerList = new List<TriggerPoint>(count);
            for (int i = 0; i < count; i++)
            {
                string nameString = "trigger";
                Matrix world = input.ReadMatrix();
                string tempName = input.ReadObject<string>();
                // The first seven characters are dropped without being checked and the rest parsed
                // as an integer, e.g. "trigger12" gives Substring(7, 2) = "12" and number 12; a
                // name shorter than seven characters throws ArgumentOutOfRangeException and a
                // non-numeric suffix throws FormatException.
                int number = Convert.ToInt32(tempName.Substring(nameString.Length, tempName.Length - nameString.Length));
                triggerList.Add(new TriggerPoint(world, number));
            }
            // Sorting uses TriggerPoint.CompareTo, so triggers read as 3 then 1 end up as [1, 3];
            // with gaps in the numbering an array index is not the trigger number.
            triggerList.Sort();
            triggerList.CopyTo(newLevel.m_triggerPoints);

            count = model.Meshes.Count;
            List<MeshPartEntity> meshPartList = new List<MeshPartEntity>();
            MeshPartEntity newPart;
            List<ushort> tagPointsList = new List<ushort>();
            for (int i = 0; i < count; i++)
            {
                // newLevel was just constructed, so m_gravityShapes is null here and only the name
                // test decides; gravity meshes are kept out of the octree and the surface-area
                // total.
                if (newLevel.m_gravityShapes == null && model.Meshes[i].Name.ToLowerInvariant().Contains("gravity"))
                {
                    gravityList.Add(new ProximityMesh(model.Meshes[i], 1));
                }
                else
                {
                    // Horse meshes are recorded as tag points but still fall through to the octree
                    // below.
                    if (model.Meshes[i].Name.ToLowerInvariant().Contains("horse"))
                    {
                        tagPointsList.Add((ushort)i);
                    }

                    for (ushort j = 0; j < model.Meshes[i].MeshParts.Count; j++)
                    {
                        // Each part carries its owning mesh index and its own position in
                        // meshPartList, which becomes its index in the array handed to the octree.
                        newPart = new MeshPartEntity(model.Meshes[i].MeshParts[j], (ushort)i, (ushort)meshPartList.Count);
                        meshPartList.Add(newPart);
                        newLevel.m_totalSurfaceArea += model.Meshes[i].MeshParts[j].SurfaceArea;
                    }
                }
            }
            newLevel.m_tagPoints = new ushort[tagPointsList.Count];
            tagPointsList.CopyTo(newLevel.m_tagPoints);
            tagPointsList.Clear();
            tagPointsList = null;

            // Order is spheres from the stream, then gravity meshes in model order.
            newLevel.m_gravityShapes = new IProximityShape[gravityList.Count];
            gravityList.CopyTo(newLevel.m_gravityShapes);

            newLevel.m_meshPartOctree = new MeshPartOctree(meshPartList.ToArray());
            // Zone objects always start empty and are added at run time.
            newLevel.m_zoneObjects = new List<ZoneObject>();
            return newLevel;
        }

        /// <summary>
        /// Writes to DedicatedContent/&lt;name&gt;.level relative to the working directory,
        /// creating the folder if needed; FileMode.Create replaces an existing file, and the name
        /// is echoed to the console.
        /// </summary>
        public void SaveAsFile(string name)
        {
            if (!Directory.Exists("DedicatedContent")) { Directory.CreateDirectory("DedicatedContent"); }
            Stream outStream = new FileStream("DedicatedContent/" + name + ".level", FileMode.Create);
            System.Console.WriteLine(name);
            BinaryWriter writer = new BinaryWriter(outStream);
            SaveToFile(writer);
            writer.Close();
            outStream.Close();
        }

        /// <summary>
        /// Layout is the octree, gravity shapes, spawn matrices, power-up spawns, flag spawns,
        /// triggers and tag points, each list count-prefixed; spawn LastUsed and the surface-area
        /// total are not written. Every array must be non-null, so this cannot follow Unload.
        /// </summary>
        public void SaveToFile(System.IO.BinaryWriter writer)
        {
            m_meshPartOctree.SaveToFile(writer);

            writer.Write(m_gravityShapes.Length);
            for (int i = 0; i < m_gravityShapes.Length; i++)
            {
                // The shape kind is written as an int tag before the shape's own data so
                // LoadFromFile can choose the right loader.
                writer.Write((int)m_gravityShapes[i].Shape);
                m_gravityShapes[i].SaveToFile(writer);
            }

            writer.Write(m_spawnPoints.Length);
            for (int i = 0; i < m_spawnPoints.Length; i++)
            {
                FenmeNia.IO.FileIO.WriteMatrix(writer, m_spawnPoints[i].World);
            }

            writer.Write(m_powerUpSpawns.Length);
            for (int i = 0; i < m_powerUpSpawns.Length; i++)
            {
                FenmeNia.IO.FileIO.WriteVector3(writer, m_powerUpSpawns[i]);
            }

            writer.Write(m_flagSpawns.Length);
            for (int i = 0; i < m_flagSpawns.Length; i++)
            {
                FenmeNia.IO.FileIO.WriteVector3(writer, m_flagSpawns[i]);
            }

            writer.Write(m_triggerPoints.Length);
            for (int i = 0; i < m_triggerPoints.Length; i++)
            {
                m_triggerPoints[i].SaveToFile(writer);
            }

            writer.Write(m_tagPoints.Length);
            for (int i = 0; i < m_tagPoints.Length; i++)
            {
                writer.Write(m_tagPoints[i]);
            }
        }

        /// <summary>
        /// Reads the layout written by SaveToFile in the same order; TotalSurfaceArea is not stored
        /// and stays 0.
        /// </summary>
        public static Level LoadFromFile(System.IO.BinaryReader reader)
        {
            Level newLevel = new Level();
            newLevel.m_playerSpawnDistance = 0;
            newLevel.m_meshPartOctree = MeshPartOctree.LoadFromFile(reader);

            newLevel.m_gravityShapes = new IProximityShape[reader.ReadInt32()];
            for (int i = 0; i < newLevel.m_gravityShapes.Length; i++)
            {
                // The four bytes written as an int are read as UInt32 and cast back, which gives
                // the same value for non-negative tags; an unrecognised tag leaves the slot null
                // and reads no shape data.
                ProximityShapes type = (ProximityShapes)(int)reader.ReadUInt32();
                switch (type)
                {
                    case ProximityShapes.Mesh:
                        newLevel.m_gravityShapes[i] = ProximityMesh.LoadFromFile(reader);
                        break;
                    case ProximityShapes.Sphere:
                        newLevel.m_gravityShapes[i] = ProximitySphere.LoadFromFile(reader);
                        break;
                }
            }

            // Only World is stored; LastUsed keeps the array default of 0.
            newLevel.m_spawnPoints = new SpawnPoint[reader.ReadInt32()];
            for (int i = 0; i < newLevel.m_spawnPoints.Length; i++)
            {
                newLevel.m_spawnPoints[i].World = FenmeNia.IO.FileIO.ReadMatrix(reader);
            }

            newLevel.m_powerUpSpawns = new Vector3[reader.ReadInt32()];
            for (int i = 0; i < newLevel.m_powerUpSpawns.Length; i++)
            {
                newLevel.m_powerUpSpawns[i] = FenmeNia.IO.FileIO.ReadVector3(reader);
            }

            newLevel.m_flagSpawns = new Vector3[reader.ReadInt32()];
            for (int i = 0; i < newLevel.m_flagSpawns.Length; i++)
            {
                newLevel.m_flagSpawns[i] = FenmeNia.IO.FileIO.ReadVector3(reader);
            }

            // Triggers come back in file order, which is already sorted when the level was first
            // built by Read.
            newLevel.m_triggerPoints = new TriggerPoint[reader.ReadInt32()];
            for (int i = 0; i < newLevel.m_triggerPoints.Length; i++)
            {
                newLevel.m_triggerPoints[i] = TriggerPoint.LoadFromFile(reader);
            }

            newLevel.m_tagPoints = new ushort[reader.ReadInt32()];
            for (int i = 0; i < newLevel.m_tagPoints.Length; i++)
            {
                newLevel.m_tagPoints[i] = reader.ReadUInt16();
            }

            newLevel.m_zoneObjects = new List<ZoneObject>();
            return newLevel;
        }

        /// <summary>
        /// Creates one trail emitter and one ring emitter per power up, each on a new
        /// CloneParticleSystem built from the passed template; PowerUps must be assigned first
        /// because its length sizes all three arrays. Ring flags start false so each power up's
        /// first rest places its ring.
        /// </summary>
        public void SetPowerUpParticles(ContentManager content, ParticleSystem powerupTrail, ParticleSystem powerupRing)
        {
            m_powerUpRings = new ParticleEmitterRing[m_powerUps.Length];
            m_powerUpTrails = new ParticleEmitter[m_powerUps.Length];
            m_powerUpRingPositionSet = new bool[m_powerUps.Length];

            for (int i = 0; i < m_powerUps.Length; i++)
            {
                m_powerUpTrails[i] = new ParticleEmitter(new CloneParticleSystem(content, powerupTrail), 0.3f, Vector3.Zero, true);
                m_powerUpRings[i] = new ParticleEmitterRing(new CloneParticleSystem(content, powerupRing), 6, 15, Vector3.Zero, Vector3.Up, false);
            }
        }

        /// <summary>
        /// Zone objects are updated first on every call, server or not; null or inactive power ups
        /// are skipped, and a dedicated server updates only the power-up objects themselves with no
        /// particle work.
        /// </summary>
        public void UpdatePowerUps(float elapsedTime, bool isDedicatedServer)
        {
            UpdateZoneObjects(elapsedTime);
            if (m_powerUps != null)
            {
                for (int i = 0; i < m_powerUps.Length; i++)
                {
                    if (m_powerUps[i] != null && m_powerUps[i].IsActive)
                    {
                        m_powerUps[i].Update(elapsedTime);
                        if (m_powerUps[i].IsMoving) //active trails
                        {
                            if (!isDedicatedServer)
                            {
                                if (m_powerUpTrails != null && m_powerUpTrails[i] != null)
                                {
                                    m_powerUpTrails[i].UpdateRegularSpaced(elapsedTime, m_powerUps[i].actualState.Position, false, 1f);
                                    // Clearing the flag means the ring is moved to wherever the
                                    // power up stops next.
                                    m_powerUpRingPositionSet[i] = false;
                                }
                            } 
                        }
                        else //static, draw ring
                        {
                            if (!isDedicatedServer)
                            {
                                if (m_powerUpRings != null && m_powerUpRings[i] != null) 
                                {
                                    if (!m_powerUpRingPositionSet[i])
                                    {
                                        // The ring is placed 1.2 units along gravity from the
                                        // power up, e.g. position (0,5,0) with gravity (0,-1,0)
                                        // puts it at (0,3.8,0) with a second vector of (0,3,0);
                                        // this happens once per rest, not every frame.
                                        m_powerUpRings[i].Reset(m_powerUps[i].actualState.Position + 1.2f * m_powerUps[i].GravityDirection, 
                                            -3 * m_powerUps[i].GravityDirection);
                                        m_powerUpRingPositionSet[i] = true;
                                    }
                                    m_powerUpRings[i].Update(elapsedTime);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each object is updated before its expiry check, so it still gets an update on the frame
        /// it expires; expired objects are unloaded and then removed.
        /// </summary>
        public void UpdateZoneObjects(float elapsedTime)
        {
            if (m_zoneObjects != null)
            {
                int i = 0;
                while (i < m_zoneObjects.Count)
                {
                    m_zoneObjects[i].Update(elapsedTime);
                    if (m_zoneObjects[i].IsExpired())
                    {
                        m_zoneObjects[i].Unload();
                        // The index is not advanced after RemoveAt because the next object shifts
                        // into slot i and must still be updated this frame.
                        m_zoneObjects.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }
        
        /// <summary>
        /// Power ups are unloaded and dropped, while trail and ring emitters are only dereferenced;
        /// afterwards UpdatePowerUps skips power ups and PowerUps must be reassigned before
        /// SetPowerUpParticles or DrawPowerUps is used again.
        /// </summary>
        public void UnloadParticles()
        {
            if (m_powerUps != null)
            {
                for (byte i = 0; i < m_powerUps.Length; i++)
                {
                    if (m_powerUps[i] != null)
                    {
                        m_powerUps[i].Unload();
                        m_powerUps[i] = null;
                    }
                }
                m_powerUps = null;
            }
            if (m_powerUpTrails != null)
            {
                for (byte i = 0; i < m_powerUpTrails.Length; i++)
                {
                    m_powerUpTrails[i] = null;
                }
                m_powerUpTrails = null;
            }

            if (m_powerUpRings != null)
            {
                for (byte i = 0; i < m_powerUpRings.Length; i++)
                {
                    m_powerUpRings[i] = null;
                }
                m_powerUpRings = null;
            }
        }

        /// <summary>
        /// Releases everything UnloadParticles does, and also unloads gravity shapes and the octree
        /// and drops triggers and spawn points; flag and power-up spawns, tag points and zone
        /// objects are left as they are.
        /// </summary>
        public void Unload()
        {
            if (m_gravityShapes != null)
            {
                for (byte i = 0; i < m_gravityShapes.Length; i++)
                {
                    if (m_gravityShapes[i] != null)
                    {
                        m_gravityShapes[i].Unload();
                        m_gravityShapes[i] = null;
                    }
                }
                m_gravityShapes = null;
            }

            if (m_meshPartOctree != null)
            {
                m_meshPartOctree.Unload();
                m_meshPartOctree = null;
            }
            
            if (m_powerUps != null)
            {
                for (byte i = 0; i < m_powerUps.Length; i++)
                {
                    if (m_powerUps[i] != null)
                    {
                        m_powerUps[i].Unload();
                        m_powerUps[i] = null;
                    }
                }
                m_powerUps = null;
            }
            if (m_powerUpTrails != null)
            {
                for (byte i = 0; i < m_powerUpTrails.Length; i++)
                {
                    m_powerUpTrails[i] = null;
                }
                m_powerUpTrails = null;
            }

            if (m_powerUpRings != null)
            {
                for (byte i = 0; i < m_powerUpRings.Length; i++)
                {
                    m_powerUpRings[i] = null;
                }
                m_powerUpRings = null;
            }
            
            m_triggerPoints = null; //TriggerPoints currently do not maintain unmanaged resources

            m_spawnPoints = null;
        }

        public void Draw(Camera camera)
        {
            // Scene drawing is done by the camera, not by the level.
            camera.DrawSceneAmbient();
        }

        public void BatchDrawAmbient(ref Effect effect, Camera camera)
        {
            // World is set to identity before the camera draws, so the effect applies no object
            // transform.
            effect.Parameters["World"].SetValue(Matrix.Identity);
            camera.BatchDrawSceneAmbient(ref effect);
        }

        public void DrawPulses(ref Effect effect)
        {
            effect.Parameters["World"].SetValue(Matrix.Identity);
            // Every mesh part in the octree draws its pulse with the same effect, with no
            // visibility culling here.
            for (int i = 0; i < this.MeshPartOctree.MeshParts.Length; i++)
            {
                this.MeshPartOctree.MeshParts[i].DrawPulse(ref effect);
            }
        }

        public void DrawPowerUps()
        {
            // Unlike UpdatePowerUps there is no null check, so PowerUps and every entry in it must
            // be non-null.
            for (byte i = 0; i < m_powerUps.Length; i++)
            {
                if (m_powerUps[i].IsActive)
                {
                    m_powerUps[i].Draw();
                }
            }
        }

        public void DrawPowerUps(ref Effect effect)
        {
            // Same precondition as the overload above: PowerUps and every entry must be non-null.
            for (byte i = 0; i < m_powerUps.Length; i++)
            {
                if (m_powerUps[i].IsActive)
                {
                    m_powerUps[i].Draw(ref effect);
                }
            }
        }

        public void DrawZoneObjects(ref Effect effect, byte type)
        {
            // Only objects whose ObjectType equals type are drawn, so callers pass one type per
            // call with the effect that suits it.
            for (byte i = 0; i < m_zoneObjects.Count; i++)
            {
                if (m_zoneObjects[i].ObjectType == type)
                {
                    //draw with provided effect
                    m_zoneObjects[i].Draw(ref effect);
                }
            }
        }
    }

    public class LevelReader : ContentTypeReader<Level>
    {
        /// <summary>
        /// existingInstance is ignored and a new Level is always built from the stream.
        /// </summary>
        protected override Level Read(ContentReader input, Level existingInstance)
        {
            return Level.Read(input);
        }
    }
}
