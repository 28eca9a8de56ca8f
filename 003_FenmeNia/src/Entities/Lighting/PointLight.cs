/*
 * Keeps a light's position, colour, range and intensity alongside a collision sphere that stands
 * for its area of effect. The setters keep the sphere's position and scale in step with the light.
 * Draw sends the position, range and intensity to the effect, then has the sphere draw itself with
 * the light's colour.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.Cameras;

namespace FenmeNia.Entities.Lighting
{
    public class PointLight
    {
        #region Fields
        private Vector3 position;
        private Vector4 colour;
        private CollisionSphere lightSphere;
        private float range;
        private float intensity;
#endregion
        #region Accessors
        public Vector3 Position
        {
            set
            {
                position = value;
                // The sphere is moved too, so the drawn volume stays centred on the light.
                lightSphere.actualState.Position = value;
            }
        }

        public Vector4 Colour
        {
            set
            {
                colour = value;
            }
        }

        public float Range
        {
            set
            {
                // The value is a scale factor, not a radius: an OriginalRadius of 10 and a value
                // of 2 give a range of 20 and a sphere scale of 2.
                range = value * lightSphere.OriginalRadius;
                lightSphere.Scale = value;
            }
        }

        public float Intensity
        {
            set
            {
                intensity = value;
            }
        }
#endregion
        #region Constructs
        public PointLight(Vector3 position, Vector4 colour, float range, float intensity)
        {
            this.position = position;
            this.colour = colour;
            this.range = range;
            this.intensity = intensity;
            // The sphere starts with a radius equal to the range, translated to the light's
            // position.
            this.lightSphere = new CollisionSphere(range, Matrix.CreateTranslation(position));
        }
#endregion
        public void Draw(GraphicsDevice device, ref Effect effect, Camera camera)
        {
            // Vector3.Transform includes the view translation, so the position arrives in the same
            // view space as the directional light's direction.
            effect.Parameters["lightPosition"].SetValue(Vector3.Transform(position, camera.View));
            effect.Parameters["lightRadius"].SetValue(range);
            effect.Parameters["lightIntensity"].SetValue(intensity);
            //at the moment, no consideration is given to whether or not the light is visible, and how much
            //overdraw there is
            this.lightSphere.Draw(ref device, ref effect, colour);
        }
    }
}
