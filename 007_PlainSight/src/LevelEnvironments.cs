/*
 * Supplies a level's surroundings when it loads. SetupLevelEnvironment fills three directional
 * lights, the sky model and an ambient sound cue, and SetGravityInfluences sets the pull of the
 * loaded level's gravity shapes. The lights, sky and spawn distance come out the same for every
 * level name; only the ambient cue depends on the name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using AdvancedModelSystem;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;
using DirectionalLight = FenmeNia.Entities.Lighting.DirectionalLight;

namespace PlainSight
{
    /// <summary>
    /// Per-level surroundings: lights, sky, ambient sound, spawn distance and gravity weights.
    /// </summary>
    public static class LevelEnvironments
    {
        /// <summary>
        /// A spawn distance of 0 makes players use the level's spawn points.
        /// </summary>
        public static void SetupLevelEnvironment(string levelName, out float spawnHeight)
        {
            spawnHeight = 0f;
        }

        public static void SetupLevelEnvironment(string levelName, ContentManager content, out DirectionalLight[] lights, out AdvancedModel skySphere, out Cue ambient, out float spawnHeight)
        {
            // The short overload sets spawnHeight, so both overloads agree on it.
            SetupLevelEnvironment(levelName, out spawnHeight);
            // Three lights: one from above, a bluer one from the side and a faint one from below,
            // each direction normalised before use.
            lights = new DirectionalLight[]
            {
                new DirectionalLight(Vector3.Normalize(new Vector3(-0.5f, -1f, -0.3f)), new Vector4(0.9f, 0.9f, 0.85f, 1f)),
                new DirectionalLight(Vector3.Normalize(new Vector3(0.6f, -0.2f, 0.5f)), new Vector4(0.3f, 0.35f, 0.45f, 1f)),
                new DirectionalLight(Vector3.Normalize(new Vector3(0f, 1f, 0.2f)), new Vector4(0.15f, 0.15f, 0.2f, 1f))
            };
            skySphere = content.Load<AdvancedModel>("Models/sky");
            // Without a loaded sound bank no cue is made and ambient is null, so callers must
            // allow for that.
            ambient = ScreenManager.soundBank == null ? null : ScreenManager.soundBank.GetCue(AmbientCue(levelName));
        }

        /// <summary>
        /// The same choice as GameplayScreen.ToggleSound.
        /// </summary>
        static string AmbientCue(string levelName)
        {
            // Matching is exact and case-sensitive; any unlisted name, null included, gets the
            // electro cue.
            switch (levelName)
            {
                case "Upside_Town":
                case "asteroid_Belt":
                case "Arena":
                case "Interior":
                    return "ambient_city";
                case "Little_Bang":
                case "Thats_No_Moon":
                case "space_station":
                case "Get_Over_Yourself":
                    return "ambient_planet";
                default:
                    return "ambient_electro";
            }
        }

        /// <summary>
        /// Every gravity shape of the loaded level pulls with the same weight.
        /// </summary>
        public static void SetGravityInfluences(string levelName)
        {
            // Returns quietly while no level, or no gravity shape list, is loaded.
            if (Level.Instance == null || Level.Instance.GravityShapes == null)
                return;
            foreach (IProximityShape shape in Level.Instance.GravityShapes)
            {
                // Only spheres and meshes have an Influence to set; other shape types are left as
                // they are.
                if (shape is ProximitySphere)
                    ((ProximitySphere)shape).Influence = 1f;
                else if (shape is ProximityMesh)
                    ((ProximityMesh)shape).Influence = 1f;
            }
        }
    }
}
