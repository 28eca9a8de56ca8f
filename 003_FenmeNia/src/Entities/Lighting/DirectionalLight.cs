/*
 * Holds a direction and an RGBA colour for a light that shines the same way everywhere, and copies
 * both into a shader structure parameter each time UpdateLight is called with the current camera.
 */
using Microsoft.Xna.Framework;
using FenmeNia.Entities.Cameras;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.Entities.Lighting
{
    public class DirectionalLight
    {
        #region Fields
        private Vector3 direction; 
        private Vector4 colour;
        #endregion
        #region Accessors
        public Vector3 Direction
        {
            get { return direction; }
            set { direction = value; }

        } 
        #endregion

        #region Constructs
        public DirectionalLight(Vector3 direction, Vector4 colour)
        {
            this.direction = direction;
            this.colour = colour;
        } 
        #endregion
        /// <summary>
        /// Updates the shader with the current directional light data
        /// </summary>
        /// <param name="lightParameter">EffectParameter for the app directional light</param>
        /// <param name="camera">Current camemra view</param>
        public void UpdateLight(EffectParameter lightParameter, Camera camera)
        {
            // TransformNormal applies only the rotation and scale of the view matrix, not its
            // translation, so the shader receives the direction in view space.
            lightParameter.StructureMembers["direction"].SetValue(Vector3.TransformNormal(direction,camera.View));
            lightParameter.StructureMembers["colour"].SetValue(colour);
        }
    }
}
