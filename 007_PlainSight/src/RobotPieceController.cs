using FenmeNia;
using FenmeNia.ScreenSystem;
using AdvancedModelSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PlainSight
{
    /// <summary>
    /// Fixed pool of junk pieces reused as a ring. Once the pool is full, new spawns overwrite the
    /// oldest pieces even if they are still active.
    /// </summary>
    public static class RobotPieceController
    {
        private static PhysicalObject[] pieces;
        private static AdvancedModel[] robotJunk;
        private static Texture2D junkTexture;
        private static int pieceLimit;
        private static int nextNewPiece;

        /// <summary>
        /// Loads the content needed by RobotPieceController.
        /// MUST be called before any calls to Update or
        /// Draw can occur.
        /// </summary>
        public static void Load(ContentManager content, int maxPieces)
        {
            pieceLimit = maxPieces;
            nextNewPiece = 0;

            // Loads junk1 through junk13.
            robotJunk = new AdvancedModel[13];

            for (int i = 0; i < 13; ++i)
            {
                robotJunk[i] = content.Load<AdvancedModel>("Models/RobotPieces/junk" + (i + 1));
            }

            pieces = new PhysicalObject[maxPieces];
            for (byte i = 0; i < maxPieces; ++i)
            {
                // Piece i gets model (i + 1) % 13, so piece 0 uses junk2 and piece 12 uses junk1.
                pieces[i] = new PhysicalObject(robotJunk[((i + 1) % 13)]);
            }

            junkTexture = content.Load<Texture2D>("Textures/robot_junk");
        }

        /// <summary>
        /// Empties the pieces array and unloads any
        /// GraphicsResources being stored.
        /// </summary>
        public static void Unload()
        {
            // The null checks make a second call do nothing. Update, Draw and SpawnBrokenRobot
            // need Load again after this.
            if (pieces != null)
            {
                for (byte i = 0; i < pieceLimit; ++i)
                {
                    pieces[i].Unload();
                    pieces[i] = null;
                }
                pieces = null;
            }

            if (robotJunk != null)
            {
                for (int i = 0; i < robotJunk.Length; ++i)
                {
                    robotJunk[i] = null;
                }
                robotJunk = null;
            }

            if (junkTexture != null)
            {
                junkTexture.Dispose();
                junkTexture = null;
            }
        }

        /// <summary>
        /// Spawns 5 pieces with random velocities at the
        /// given position, scaled to whatever size is passed in.
        /// </summary>
        /// <param name="position">
        /// The position that the pieces are to be spawned
        /// at.
        /// </param>
        /// <param name="scale">
        /// The scale of the pieces' models, which will affect
        /// their bounding box size.
        /// </param>
        public static void SpawnBrokenRobot(Vector3 position, float scale)
        {
            {
                Vector3 velocity;
                // Each call claims the next 5 slots in order. maxPieces must be at least 1, or the
                // modulo below divides by zero. With fewer than 5 slots, the same piece is reset
                // more than once in one call.
                for (byte i = 0; i < 5; ++i)
                {
                    velocity = FastRandom.Instance.NextUniformVector3(10.0f, 50.0f);
                    pieces[nextNewPiece].Reset(position, velocity, scale, true);
                    // Wraps the write index. With a limit of 20, the fifth robot reuses slots 0 to
                    // 4 from the first.
                    nextNewPiece = (nextNewPiece + 1) % pieceLimit;
                }
            }
        }

        /// <summary>
        /// Calls Update on every active piece in the array.
        /// An active piece is one that has been spawned but
        /// might or might not still have a collision box
        /// depending on whether it's finished moving and
        /// been destroyed.
        /// </summary>
        /// <param name="elapsedTime">
        /// The amount of game time that has passed since
        /// the last Update call.
        /// </param>
        public static void Update(float elapsedTime)
        {
            for (int i = 0; i < pieces.Length; ++i)
            {
                if (pieces[i].IsActive)
                {
                    pieces[i].Update(elapsedTime);
                }
            }
        }

        /// <summary>
        /// Calls Draw on every active piece in the array.
        /// An active piece is one that has been spawned but
        /// might or might not still have a collision box
        /// depending on whether it's finished moving and
        /// been destroyed.
        /// </summary>
        public static void Draw()
        {
                for (int i = 0; i < pieces.Length; ++i)
                {
                    if (pieces[i].IsActive)
                    {
                        pieces[i].Draw();
                    }
                }
        }

        public static void Draw(ref Effect effect)
        {
            // The texture and zero hazard-stripe values are set once on the shared effect before
            // the loop, so every piece draws with the same junk texture.
            EffectParameterManager.SetParameter(ref effect,
                (EffectParameterName)EffectParameterIndices.DiffuseTexture,
                ref junkTexture);
            EffectParameterManager.SetParameter(ref effect,
                (EffectParameterName)EffectParameterIndices.HazardStripeMods,
                Vector4.Zero);

                for (int i = 0; i < pieces.Length; ++i)
                {
                    if (pieces[i].IsActive)
                    {
                        pieces[i].Draw(ref effect);
                    }
                }
        }
    }
}
