/*
 * Plain holder for a score value with a 3D position, velocity, scale, alpha and a Vector4 colour.
 * Every field is public and writable, and the constructor only copies its six arguments in order
 * without checking them.
 */
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics;
using FenmeNia.Graphics.UI;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PlainSight
{
    public sealed class KillScore
    {
        public int score;
        public Vector3 position;
        public Vector3 velocity;
        public float scale;
        public float alpha;
        public Vector4 colour;

        public KillScore(int score, Vector3 position, Vector3 velocity, float scale, float alpha, Vector4 colour)
        {
            this.score = score;
            this.position = position;
            this.velocity = velocity;
            this.scale = scale;
            this.alpha = alpha;
            this.colour = colour;
        }
    }
}
