/*
 * Draws fading ribbon trails as triangle strips from a ring of 512 coloured vertices. AddNewSlash
 * opens a trail, and UpdateCurrentSlash appends to the newest trail a pair of vertices on either
 * side of a position. Update dims and moves each pair, and drops a trail once too few vertices
 * remain. Draw copies the live span of the ring, from the oldest trail's start to the newest
 * trail's end, into a dynamic vertex buffer starting at offset zero. It then draws each trail as
 * its own strip at that trail's offset within the copy.
 */
using System.Collections.Generic;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.Graphics.Particles
{
	public class TriangleStripEmitter
	{
		float vertexDistance;
		float vertexShrinkRate;
		byte alphaDimRate;
		float timeBetweenVertices;
		VertexPositionColor[] swordTrailVertices;
		/// <summary>
		/// Write cursor into the ring. Each UpdateCurrentSlash call advances it by two, one step
		/// per vertex of the pair, wrapping at the array length.
		/// </summary>
		short vertexIndex;
		short firstVertex;
		/// <summary>
		/// One entry per live trail, oldest first. AddVerticesToBuffer and Draw take entry zero's
		/// start as the beginning of the copied span.
		/// </summary>
		List<ShortPair> slashPointers;

		VertexDeclaration basicEffectVertexDeclaration;
		DynamicVertexBuffer vertexBuffer;
		BasicEffect basicEffect;

		public TriangleStripEmitter(float growthRate, byte dimRate, float startSize, float verticesPerSecond)
		{
			swordTrailVertices = new VertexPositionColor[512];
			vertexIndex = 0;
			vertexDistance = startSize;
			vertexShrinkRate = growthRate;
			alphaDimRate = dimRate;
			this.timeBetweenVertices = 1.0f / verticesPerSecond;
			slashPointers = new List<ShortPair>();
			
			// Sized to match the ring so that the unrolled copy made by AddVerticesToBuffer fits.
			vertexBuffer = new DynamicVertexBuffer(ScreenManager.GraphicsDevice, typeof(VertexPositionColor), swordTrailVertices.Length, BufferUsage.WriteOnly);
			basicEffect = new BasicEffect(ScreenManager.GraphicsDevice);
			basicEffect.Alpha = 1.0f;
			basicEffect.VertexColorEnabled = true;

			this.basicEffectVertexDeclaration = VertexPositionColor.VertexDeclaration;
		}

        /// <summary>
        /// Releases the buffer and effect and drops the arrays. Any later call that touches the
        /// slash list or the vertex array then fails on the nulls.
        /// </summary>
        public void Unload()
        {
            if (slashPointers != null)
            {
                slashPointers.Clear();
                slashPointers = null;
            }

            swordTrailVertices = null;

            if (vertexBuffer != null)
            {
                vertexBuffer.Dispose();
                vertexBuffer = null;
            }

            if (basicEffect != null)
            {
                basicEffect.Dispose();
                basicEffect = null;
            }
        }

		/// <summary>
		/// Inclusive start and end ring indices of one trail. UpdateCurrentSlash sets endIndex to
		/// the second vertex of the latest pair.
		/// </summary>
		private class ShortPair
		{
			public short startIndex;
			public short endIndex;

			public ShortPair(short start, short end)
			{
				this.startIndex = start;
				this.endIndex = end;
			}

			/// <summary>
			/// Vertex count of the trail. Without wrap, start 10 and end 15 give 6. With wrap, the
			/// result is loopingPoint minus start plus end.
			/// </summary>
			public short GetRange(int loopingPoint)
			{
				if (endIndex > startIndex)
					return (short)(endIndex - startIndex + 1);
				else
					return (short)(loopingPoint - startIndex + endIndex);
			}

			/// <summary>
			/// Maps an offset within the trail to a ring index, wrapping past loopingPoint. For
			/// example, start 510, index 4 and length 512 give 510 - 508 = 2.
			/// </summary>
			public short GetIndex(short index, int loopingPoint)
			{
				if (startIndex + index < loopingPoint)
					return (short)(startIndex + index);
				else
					return (short)(startIndex - (loopingPoint - index));
			}
		}

		public void AddNewSlash(Vector3 newPosition, Vector3 newDirection, float scale, Vector4 colour)
		{
			//These are the starting verts for the new trail
			slashPointers.Add(new ShortPair(vertexIndex, vertexIndex));
			//Add our new vertices in from the sword's current position & a little down
			UpdateCurrentSlash(newPosition, newDirection, scale, colour);
		}

		/// <summary>
		/// Does nothing until AddNewSlash has opened a trail. The upper vertex takes the given
		/// colour, and the lower one takes that colour raised by 0.2 per channel.
		/// </summary>
		public void UpdateCurrentSlash(Vector3 newPosition, Vector3 newDirection, float scale, Vector4 colour)
		{
			if (slashPointers.Count > 0)
			{
				//Add a new vertex at the sword's current position & a little down
				Vector3 positionDisplacement = newDirection * this.vertexDistance * scale;
				swordTrailVertices[vertexIndex].Position = newPosition + positionDisplacement;
				swordTrailVertices[vertexIndex].Color = new Color(colour);
				vertexIndex = (short)((vertexIndex + 1) % swordTrailVertices.Length);
				swordTrailVertices[vertexIndex].Position = newPosition - positionDisplacement;
				swordTrailVertices[vertexIndex].Color = new Color(colour + new Vector4(.2f));
				// Recorded before the cursor advances, so that end names the last vertex written
				// rather than the next free slot.
				slashPointers[slashPointers.Count - 1].endIndex = vertexIndex;
				vertexIndex = (short)((vertexIndex + 1) % swordTrailVertices.Length);
			}
		}

		/// <summary>
		/// Ages every trail by one step. Trails of two or fewer vertices are neither changed nor
		/// removed here.
		/// </summary>
		public void Update()
		{
			for (int i = 0; i < slashPointers.Count; i++)
			{
				ShortPair sp = slashPointers[i];
				short slashRange = sp.GetRange(swordTrailVertices.Length);
				if (slashRange > 2)
				{
					for (short j = 0; j < slashRange; j += 2)//Loop in twos because we're dealing with pairs
					{
						short currentVertex = sp.GetIndex(j, swordTrailVertices.Length);
						short oppositeVertex = (short)((currentVertex + 1) % swordTrailVertices.Length);

						// Once a pair's second vertex is nearly transparent, the pair is dropped
						// by moving the trail start forward two slots.
						if (swordTrailVertices[oppositeVertex].Color.A <= 2)
						{
							//Remove the first pair
							slashPointers[i].startIndex = (short)((slashPointers[i].startIndex + 2) % swordTrailVertices.Length);
							slashRange -= 2;
							continue;
						}

						// Pushes the first vertex along the direction from its partner by
						// vertexShrinkRate. A positive rate spreads the pair apart and a negative
						// one draws it together.
						Vector3 midPoint = swordTrailVertices[currentVertex].Position - swordTrailVertices[oppositeVertex].Position;//Moves the trails closer to each-other as they fade
						Vector3 shrink = Global.SafeNormalise(midPoint);
						swordTrailVertices[currentVertex].Position += shrink * this.vertexShrinkRate;
						// Subtracts the dim rate with a clamp at zero, so alpha 5 with a rate of
						// 10 gives 0 rather than wrapping around.
						swordTrailVertices[oppositeVertex].Color = new Color(swordTrailVertices[oppositeVertex].Color.R, swordTrailVertices[oppositeVertex].Color.G, swordTrailVertices[oppositeVertex].Color.B, (byte)(swordTrailVertices[oppositeVertex].Color.A > alphaDimRate ? swordTrailVertices[oppositeVertex].Color.A - alphaDimRate : 0));

						//Alpha blending sees old first vert as the background vert for the new seconds vert
						//Therefore the alpha size depends on the distance between the verts, so we need to decrease the old vert's AlphaSize much more than the other vert
						swordTrailVertices[currentVertex].Color = new Color(swordTrailVertices[currentVertex].Color.R, swordTrailVertices[currentVertex].Color.G, swordTrailVertices[currentVertex].Color.B, (byte)(swordTrailVertices[oppositeVertex].Color.A / 10));
					}
					// Fewer than three vertices can't form a triangle, so the trail is removed.
					// The i-- keeps the following trail from being skipped.
					if (slashRange < 3)
					{
						slashPointers.RemoveAt(i);
						i--;
					}
				}
			}
		}

        public void Draw(FenmeNia.Entities.Cameras.Camera camera, Matrix world, Vector4 color)
		{
			if (slashPointers.Count > 0)
			{
				this.basicEffect.World = Matrix.Identity;
				this.basicEffect.View = camera.View;
				this.basicEffect.Projection = camera.Projection;

				AddVerticesToBuffer();

				{
					for (int i = 0; i < slashPointers.Count; i++)
					{
						ShortPair sp = slashPointers[i];
						short verticesToDraw = sp.GetRange(swordTrailVertices.Length);
						if (verticesToDraw >= 3)
						{
							ScreenManager.GraphicsDevice.SetVertexBuffer(this.vertexBuffer);

							foreach (EffectPass pass in this.basicEffect.CurrentTechnique.Passes)
							{
								pass.Apply();
								{
									// The start vertex is this trail's offset from the oldest
									// start in the unrolled buffer. For example, oldest start 500
									// and this start 4 give 512 - 500 + 4 = 16. A strip of n
									// vertices has n - 2 triangles.
									ScreenManager.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, sp.startIndex >= slashPointers[0].startIndex ? (sp.startIndex - slashPointers[0].startIndex) : (swordTrailVertices.Length - slashPointers[0].startIndex + sp.startIndex), verticesToDraw - 2);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Expects at least one trail. Copies the span into the buffer from vertex zero, in one
		/// piece, or in two pieces when the span wraps past the array end.
		/// </summary>
		private void AddVerticesToBuffer()
		{
			if (slashPointers[0].startIndex < slashPointers[slashPointers.Count - 1].endIndex)
			{
				this.vertexBuffer.SetData<VertexPositionColor>(
					0,
					swordTrailVertices,
					slashPointers[0].startIndex,
					slashPointers[slashPointers.Count - 1].endIndex - slashPointers[0].startIndex + 1,
					VertexPositionColor.VertexDeclaration.VertexStride);
			}
			else
			{
				this.vertexBuffer.SetData<VertexPositionColor>
					(
					0,
					swordTrailVertices,
					slashPointers[0].startIndex,
					swordTrailVertices.Length - slashPointers[0].startIndex,
					VertexPositionColor.VertexDeclaration.VertexStride);

				//Thanks to the slash pairs, we can assume the last slash range!
				if (slashPointers[slashPointers.Count - 1].endIndex > 0)
				{
					// Places the wrapped head, ring 0 through end, right after the tail. With
					// oldest start 500 that is 12 vertex strides in, which matches the offsets
					// Draw computes.
					this.vertexBuffer.SetData<VertexPositionColor>(
						VertexPositionColor.VertexDeclaration.VertexStride * (swordTrailVertices.Length - slashPointers[0].startIndex),
						swordTrailVertices,
						0,
						slashPointers[slashPointers.Count - 1].endIndex + 1,
						VertexPositionColor.VertexDeclaration.VertexStride);
				}
			}
		}
	}
}
