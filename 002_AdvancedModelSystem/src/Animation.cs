/*
 * Loads and saves animation clips as time-sorted keyframe lists keyed by bone name, advances a
 * clip's clock and samples each bone by interpolating its neighbouring keyframes.
 * AnimationControllerManager picks the current clip, cross-fades from the previous one and writes
 * the blended local pose into an AnimationPlayer's BonePose objects. It then calls
 * UpdateTransforms, which turns those poses into model-space transforms and per-mesh skinning
 * palettes. Poses must therefore be written before the palettes are rebuilt. All times are
 * TimeSpan ticks, 10,000,000 per second, and Save writes exactly the layout Load reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace AdvancedModelSystem
{
    public struct Keyframe
    {
        /// <summary>
        /// Ticks from the clip's start, compared directly against the controller's clock.
        /// </summary>
        public long Time;
        // Bone transform relative to its parent.
        public Matrix Transform;
    }

    public class AnimationClip
    {
        public string Name;
        public TimeSpan Duration;
        // Keyframes per bone name, sorted by time.
        public Dictionary<string, Keyframe[]> BoneAnimations = new Dictionary<string, Keyframe[]>();

        /// <summary>
        /// Reads the name, the duration in ticks and the bone count, then for each bone its name,
        /// its keyframe count and each keyframe's time and matrix. A bone name repeated in the
        /// stream overwrites the earlier entry through the indexer.
        /// </summary>
        internal static AnimationClip Load(BinaryReader reader)
        {
            AnimationClip clip = new AnimationClip();
            clip.Name = reader.ReadString();
            clip.Duration = new TimeSpan(reader.ReadInt64());
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string bone = reader.ReadString();
                Keyframe[] keyframes = new Keyframe[reader.ReadInt32()];
                for (int j = 0; j < keyframes.Length; j++)
                {
                    keyframes[j].Time = reader.ReadInt64();
                    keyframes[j].Transform = AdvancedModel.ReadMatrix(reader);
                }
                clip.BoneAnimations[bone] = keyframes;
            }
            return clip;
        }

        /// <summary>
        /// Must keep the field order Load expects; the bone order follows dictionary enumeration,
        /// which Load does not depend on.
        /// </summary>
        internal void Save(BinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write(Duration.Ticks);
            writer.Write(BoneAnimations.Count);
            foreach (KeyValuePair<string, Keyframe[]> boneAnimation in BoneAnimations)
            {
                writer.Write(boneAnimation.Key);
                writer.Write(boneAnimation.Value.Length);
                foreach (Keyframe keyframe in boneAnimation.Value)
                {
                    writer.Write(keyframe.Time);
                    AdvancedModel.WriteMatrix(writer, keyframe.Transform);
                }
            }
        }
    }

    /// <summary>
    /// Plays one clip: keeps its time, speed and looping, and raises AnimationEnded once when a
    /// non-looping clip reaches its end (it then holds the last pose).
    /// </summary>
    public class AnimationController
    {
        AnimationClip m_clip;
        /// <summary>
        /// Elapsed ticks; after Update it lies in [0, duration) for a looping clip and stops at
        /// duration for a non-looping one.
        /// </summary>
        long m_time;

        public float Speed = 1f;
        public bool Loop;
        public bool HasEnded;
        public event EventHandler AnimationEnded;

        public AnimationController(AnimationClip clip)
        {
            m_clip = clip;
        }

        public AnimationClip Clip { get { return m_clip; } }

        public TimeSpan ElapsedTime { get { return new TimeSpan(m_time); } }

        public void Reset()
        {
            m_time = 0;
            HasEnded = false;
        }

        public void Update(float elapsedSeconds)
        {
            // Seconds are scaled by Speed and converted to ticks, e.g. 0.5 s at Speed 2 adds
            // 10,000,000 ticks.
            m_time += (long)(elapsedSeconds * Speed * TimeSpan.TicksPerSecond);
            long duration = m_clip.Duration.Ticks;
            if (m_time < duration)
                return;
            // The duration check avoids a modulo by zero; a zero-length looping clip takes the end
            // branch instead. Example: duration 30,000,000 and time 32,000,000 wrap to 2,000,000.
            if (Loop && duration > 0)
            {
                m_time %= duration;
            }
            else
            {
                m_time = duration;
                // HasEnded keeps the event from firing on every later Update while the time stays
                // clamped; only Reset clears it.
                if (!HasEnded)
                {
                    HasEnded = true;
                    if (AnimationEnded != null)
                        AnimationEnded(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The bone's transform at the current time, interpolated between keyframes; false when the
        /// clip does not animate the bone.
        /// </summary>
        public bool GetBoneTransform(string boneName, out Matrix transform)
        {
            Keyframe[] keyframes;
            if (!m_clip.BoneAnimations.TryGetValue(boneName, out keyframes) || keyframes.Length == 0)
            {
                transform = Matrix.Identity;
                return false;
            }
            // Linear scan for the last keyframe at or before the current time, relying on the
            // keyframes being sorted; if the first key is later than the time, i stays 0.
            int i = 0;
            while (i < keyframes.Length - 1 && keyframes[i + 1].Time <= m_time)
                i++;
            // Before the first key or past the last key, that key is held. Example: keys at 0 and
            // 10,000,000 with time 2,500,000 give i = 0 and an amount of 0.25.
            if (i == keyframes.Length - 1 || m_time <= keyframes[i].Time)
                transform = keyframes[i].Transform;
            else
                transform = Interpolate(keyframes[i].Transform, keyframes[i + 1].Transform,
                    (float)(m_time - keyframes[i].Time) / (keyframes[i + 1].Time - keyframes[i].Time));
            return true;
        }

        /// <summary>
        /// Decomposes both matrices, lerps scale and translation, slerps rotation and rebuilds them
        /// as scale, then rotation, then translation in XNA's row-vector order; any shear in the
        /// inputs is not carried over.
        /// </summary>
        public static Matrix Interpolate(Matrix from, Matrix to, float amount)
        {
            Vector3 scale1, scale2, translation1, translation2;
            Quaternion rotation1, rotation2;
            from.Decompose(out scale1, out rotation1, out translation1);
            to.Decompose(out scale2, out rotation2, out translation2);
            return Matrix.CreateScale(Vector3.Lerp(scale1, scale2, amount))
                * Matrix.CreateFromQuaternion(Quaternion.Slerp(rotation1, rotation2, amount))
                * Matrix.CreateTranslation(Vector3.Lerp(translation1, translation2, amount));
        }
    }

    public class BonePose
    {
        public byte Index;
        public string Name;
        // Current transform relative to the parent bone.
        public Matrix Transform;
    }

    /// <summary>
    /// Holds a model's current bone poses, their model-space transforms and each mesh's skinning
    /// palette.
    /// </summary>
    public class AnimationPlayer
    {
        AdvancedModel m_model;
        BonePose[] m_poses;
        /// <summary>
        /// Only the first bone with a given name is reachable by name, because later duplicates are
        /// skipped.
        /// </summary>
        Dictionary<string, BonePose> m_bonePoses = new Dictionary<string, BonePose>();
        Matrix[] m_absoluteTransforms;
        /// <summary>
        /// One palette per mesh, sized once from that mesh's skin info count.
        /// </summary>
        Matrix[][] m_palettes;

        /// <summary>
        /// Poses start at each bone's bind transform, so the initial palettes show the bind pose;
        /// SkinInfoCollections needs an entry for every mesh.
        /// </summary>
        public AnimationPlayer(ref AdvancedModel model)
        {
            m_model = model;
            m_poses = new BonePose[model.Bones.Count];
            m_absoluteTransforms = new Matrix[model.Bones.Count];
            for (int i = 0; i < m_poses.Length; i++)
            {
                m_poses[i] = new BonePose { Index = (byte)i, Name = model.Bones[i].Name, Transform = model.Bones[i].Transform };
                if (!m_bonePoses.ContainsKey(m_poses[i].Name))
                    m_bonePoses.Add(m_poses[i].Name, m_poses[i]);
            }
            m_palettes = new Matrix[model.Meshes.Count][];
            for (int i = 0; i < m_palettes.Length; i++)
                m_palettes[i] = new Matrix[model.SkinInfoCollections[i].Count];
            UpdateTransforms(model.SkinInfoCollections);
        }

        public Dictionary<string, BonePose> BonePoses { get { return m_bonePoses; } }

        internal BonePose[] Poses { get { return m_poses; } }

        internal AdvancedModel Model { get { return m_model; } }

        public Matrix GetAbsoluteTransform(int boneIndex)
        {
            return m_absoluteTransforms[boneIndex];
        }

        public Matrix[] GetPalette(int meshIndex)
        {
            return m_palettes[meshIndex];
        }

        /// <summary>
        /// Recomputes the model-space bone transforms from the poses (parents come before their
        /// children) and each mesh's palette from them.
        /// </summary>
        public void UpdateTransforms(SkinInfoCollection[] skinInfoCollections)
        {
            for (int i = 0; i < m_poses.Length; i++)
            {
                int parent = m_model.Bones[i].Parent;
                // A negative parent marks a root. Because the absolute transform is local times
                // parent-absolute, a parent indexed after its child would supply the previous
                // update's value.
                m_absoluteTransforms[i] = parent < 0 ? m_poses[i].Transform : m_poses[i].Transform * m_absoluteTransforms[parent];
            }
            for (int i = 0; i < m_palettes.Length; i++)
            {
                // Each entry maps a vertex from bind space to the bone's current pose;
                // skinInfoCollections must have the same shape as the model's at construction,
                // since the palette lengths were fixed then.
                for (int j = 0; j < m_palettes[i].Length; j++)
                    m_palettes[i][j] = skinInfoCollections[i][j].InverseBindPose * m_absoluteTransforms[skinInfoCollections[i][j].BoneIndex];
            }
        }

        /// <summary>
        /// Drops every reference, after which any other call on this player throws
        /// NullReferenceException.
        /// </summary>
        public void Unload()
        {
            m_model = null;
            m_poses = null;
            m_bonePoses = null;
            m_absoluteTransforms = null;
            m_palettes = null;
        }
    }

    /// <summary>
    /// Chooses the clip a character plays and cross-fades from the previous one.
    /// </summary>
    public class AnimationControllerManager
    {
        // Frame numbers reported to callers (footfall timing) count at the exporter's 30 fps.
        const float FramesPerSecond = 30f;

        AdvancedModel m_model;
        /// <summary>
        /// The caller's dictionary itself is kept, so controllers added to it later are found by
        /// name.
        /// </summary>
        Dictionary<string, AnimationController> m_controllers;
        string m_currentName;
        AnimationController m_current;
        AnimationController m_previous;
        bool m_playToEnd;
        /// <summary>
        /// Weight of the current clip in the fade, from 0 (all previous) to 1 (all current).
        /// </summary>
        float m_blend;
        float m_blendRate;

        public AnimationControllerManager(AdvancedModel model, ref Dictionary<string, AnimationController> controllers)
        {
            m_model = model;
            m_controllers = controllers;
        }

        public string CurrentAnimation { get { return m_currentName; } }

        /// <summary>
        /// Switches to the named clip unless it is already playing or the current clip was started
        /// with playToEnd and has not ended. speed scales the clip's time; blendRate is the share of
        /// the cross-fade done per 1/60 s (1 switches at once); loop repeats the clip; restart plays
        /// it from its start, otherwise it resumes where it stopped (a finished clip starts again).
        /// frame receives the current clip's frame number. Returns whether a new clip was started.
        /// </summary>
        public bool BlendNewAnimation(string name, float speed, float blendRate, bool loop, bool playToEnd, bool restart, ref int frame)
        {
            bool blended = false;
            // A clip started with playToEnd blocks every switch until it ends; an unknown name
            // throws KeyNotFoundException from the dictionary.
            if (name != m_currentName && !(m_playToEnd && m_current != null && !m_current.HasEnded))
            {
                AnimationController next = m_controllers[name];
                if (restart || next.HasEnded)
                    next.Reset();
                next.Speed = speed;
                next.Loop = loop;
                m_previous = m_current;
                m_current = next;
                m_currentName = name;
                m_playToEnd = playToEnd;
                m_blendRate = blendRate;
                // The very first clip has nothing to fade from, so it starts at full weight.
                m_blend = m_previous == null ? 1f : 0f;
                blended = true;
            }
            // Example: 1.5 s into the clip gives frame 45.
            frame = (int)(m_current.ElapsedTime.TotalSeconds * FramesPerSecond);
            return blended;
        }

        public void Update(float elapsedTime, AnimationPlayer player, SkinInfoCollection[] skinInfoCollections)
        {
            if (m_current != null)
            {
                m_current.Update(elapsedTime);
                if (m_previous != null)
                {
                    m_previous.Update(elapsedTime);
                    // Scaled to a 60 Hz frame, so blendRate 0.1 finishes in 10 frames at 1/60 s,
                    // or 5 frames at 1/30 s.
                    m_blend += m_blendRate * elapsedTime * 60f;
                    if (m_blend >= 1f)
                    {
                        m_blend = 1f;
                        // Dropping the previous controller ends the fade, so the loop below uses
                        // the current clip alone.
                        m_previous = null;
                    }
                }
                for (int i = 0; i < player.Poses.Length; i++)
                {
                    BonePose pose = player.Poses[i];
                    Matrix bind = player.Model.Bones[i].Transform;
                    Matrix current, previous;
                    // Bones the clip does not animate fall back to their bind transform, as they
                    // also do in the previous clip.
                    if (!m_current.GetBoneTransform(pose.Name, out current))
                        current = bind;
                    if (m_previous != null)
                    {
                        if (!m_previous.GetBoneTransform(pose.Name, out previous))
                            previous = bind;
                        current = AnimationController.Interpolate(previous, current, m_blend);
                    }
                    pose.Transform = current;
                }
            }
            // Runs even before any clip is chosen, so the palettes always follow the current
            // poses.
            player.UpdateTransforms(skinInfoCollections);
        }

        public void Unload()
        {
            m_model = null;
            m_controllers = null;
            m_current = null;
            m_previous = null;
        }
    }
}
