/*
 * Keeps one static list of particle systems that every caller shares. Systems are added and
 * removed by reference. Update and Draw walk the list in registration order. Draw sets depth state
 * once for all systems, then restores it at the end.
 */
#region Using Statements
using System.Collections.Generic;
using FenmeNia.Entities.Cameras;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
#endregion
namespace FenmeNia.Graphics.Particles
{
    public static class ParticleManager
    {
        private static List<ParticleSystem> particleSystems;

        static ParticleManager()
        {
            particleSystems = new List<ParticleSystem>();
        }

        public static void RegisterParticleSystem(ParticleSystem pSystem)
        {
            particleSystems.Add(pSystem);
        }

        public static void RemoveParticleSystem(ParticleSystem pSystem)
        {
            // List.Remove takes out only the first match, so a system registered twice stays in
            // the list once.
            particleSystems.Remove(pSystem);
        }

        public static void UnloadParticleSystems()
        {
            for (int i = 0; i < particleSystems.Count; i++)
                particleSystems[i].Unload();
        }

        public static void Update(float elapsedTime)
        {
            // Because foreach is used here, a system that registers or removes systems during its
            // own Update makes the enumerator throw.
            foreach (ParticleSystem pSystem in particleSystems)
            {
                pSystem.Update(elapsedTime);
            }
        }

        public static void Draw(ref Camera camera)
        {
            if (particleSystems.Count > 0)
                SetGlobalRenderState(ScreenManager.GraphicsDevice);
            for (int a = 0; a < particleSystems.Count; a++)
            {
                particleSystems[a].SetCamera(camera.View, camera.Projection);
                particleSystems[a].Draw();
            }
            // This runs even when nothing was drawn, so the device always ends with the default
            // depth state.
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        private static void SetGlobalRenderState(GraphicsDevice device)
        {
            // Particles are quads now (no point sprites); alpha test and blending come from the
            // particle effect and each system's blend state.
            device.DepthStencilState = DepthStencilState.DepthRead;
        }
    }
}
