/*
 * Builds and draws the level's sky and water geometry: a grid of cloud quads above the level, four
 * deep-water quads around its centre, and a 256-by-256 cell water mesh. LoadContent must run
 * first, because it binds textures and colour to the shared Draws.Effect, allocates the fixed-size
 * water buffers and creates the worker thread. Reset_Serial rebuilds the clouds and then calls
 * ResetWater_Serial, which fills the deep-water buffer at once and queues the dense mesh on the
 * worker. DrawEnvironment draws the clouds and deep water, and draws the dense mesh only once the
 * worker has set WaterDitheredReady.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Maximinus.Threading;
using Maximinus;

using BlockData;

namespace BlockBase {
	public class LevelEnvironment {
		/// <summary>
		/// Half of this, 1024, is the first offset from the level centre; BuildDitheredWaterCB then
		/// doubles it, so the dense mesh spans 4096 units per side.
		/// </summary>
		private const int waterSide = 2048;
		/// <summary>
		/// Cells per side of the dense water mesh; there is one more vertex per side, 257.
		/// </summary>
		private const uint waterFacePerDimension = 256;

		private static VertexBuffer CloudsVB = null;
		private static VertexBuffer WaterVB = null;
		private static VertexBuffer WaterDeepVB = null;
		private static IndexBuffer WaterIB = null;

		private static readonly Color DeepWater = new Color(0.0f, 101 / 255.0f, 223 / 255.0f);

		/// <summary>
		/// Written by the worker thread and by ResetWater_Serial, read by DrawEnvironment; volatile
		/// so the draw side sees the latest value.
		/// </summary>
		public static volatile bool WaterDitheredReady = false;
		static ManagedThread rebuildThread;

		public static void LoadContent() {
			Draws.Effect.Parameters["CloudsTexture"].SetValue(MaximinusGame.ContentManager.Load<Texture2D>("Clouds/skyBox"));
			Draws.Effect.Parameters["WaterDeepColor"].SetValue(DeepWater.ToVector3());

			WaterDeepVB = new VertexBuffer(LevelData.Device, VertexPositionTexture.VertexDeclaration, 4 * 6, BufferUsage.WriteOnly);


			Draws.Effect.Parameters["WaterTexture"].SetValue(MaximinusGame.ContentManager.Load<Texture2D>("Clouds/waterBox"));

            // 257*257 = 66049 shared vertices, one per grid corner.
            uint ditherVertexCount = (waterFacePerDimension + 1) * (waterFacePerDimension + 1);
			WaterVB = new VertexBuffer(LevelData.Device, VertexPositionTexture.VertexDeclaration, (int)ditherVertexCount, BufferUsage.WriteOnly); //Area

            // 6 indices (two triangles) per cell, so 256*256*6 = 393216 indices.
            uint ditherIndexCount = 3 * 2 * waterFacePerDimension * waterFacePerDimension;
			// 32-bit indices are needed because vertex numbers reach 66048, above the 16-bit limit
			// of 65535.
			WaterIB = new IndexBuffer(LevelData.Device, IndexElementSize.ThirtyTwoBits, (int)ditherIndexCount, BufferUsage.WriteOnly);

			rebuildThread = new ManagedThread(3);
		}

		public static void Reset_Serial() {
			List<VertexPositionTexture> vertexList = new List<VertexPositionTexture>();


			float sizeLateral = 6000.0f, borderExpansionLateral = 1.0f;
			// Tiles step by 6000 from one tile before the origin to one tile past the far edge,
			// inclusive; for Size.X = 12000 that gives x = -6000, 0, 6000, 12000, 18000.
			for(float x = -(borderExpansionLateral * sizeLateral); x <= LevelData.Current.Size.X + (borderExpansionLateral * sizeLateral); x += sizeLateral) {
				for(float z = -(borderExpansionLateral * sizeLateral); z <= LevelData.Current.Size.Z + (borderExpansionLateral * sizeLateral); z += sizeLateral) {
					AddCloudQuad(x, z, sizeLateral, vertexList);
				}
			}

			if(CloudsVB != null)
				CloudsVB.Dispose();
			CloudsVB = new VertexBuffer(LevelData.Device, VertexPositionTexture.VertexDeclaration, vertexList.Count, BufferUsage.WriteOnly);
			CloudsVB.SetData(vertexList.ToArray());

			ResetWater_Serial();
		}

		/// <summary>
		/// Runs on rebuildThread and fills the preallocated WaterVB and WaterIB in place, so their
		/// sizes must keep matching 257*257 vertices and 256*256*6 indices.
		/// </summary>
		static void BuildDitheredWaterCB() {
			System.Threading.Thread.CurrentThread.SetProcessorAffinity(new int[] { 5 });
			// An earlier rebuild that ended after the reset has set the flag again.
			WaterDitheredReady = false;

			Vector3 center = new Vector3(LevelData.Current.Size.X / 2, 0.0f, LevelData.Current.Size.Z / 2);
			Vector3 br = center + (new Vector3(1.0f, 0.0f, 1.0f) * waterSide / 2.0f);
			Vector3 ul = center - (new Vector3(1.0f, 0.0f, 1.0f) * waterSide / 2.0f);
			// Doubling each corner's offset moves the corners to centre ± 2048, so the mesh covers
			// 4096 by 4096 units.
			br += br - center;
			ul += ul - center;

			List<VertexPositionTexture> ditheredVertex = new List<VertexPositionTexture>();
            for(int nx = 0; nx <= waterFacePerDimension; ++nx) {
                for(int nz = 0; nz <= waterFacePerDimension; ++nz) {
					Vector2 dimensionInterpolator = new Vector2((float)nx / waterFacePerDimension, (float)nz / waterFacePerDimension);
					// Vertex (nx, nz) lands at list position nx*257 + nz, the numbering the index
					// loop relies on; texture coordinates run from 0 to 1 across the grid.
					VertexPositionTexture vertex = new VertexPositionTexture(new Vector3(MathHelper.Lerp(br.X, ul.X, dimensionInterpolator.X), 4.5f, MathHelper.Lerp(br.Z, ul.Z, dimensionInterpolator.Y)), dimensionInterpolator);
					ditheredVertex.Add(vertex);
				}
			}
			WaterVB.SetData(ditheredVertex.ToArray());

			List<uint> ditheredIndexes = new List<uint>();
			for(uint nx = 0; nx < waterFacePerDimension; ++nx) {
				for(uint nz = 0; nz < waterFacePerDimension; ++nz) {
					// For cell (0,0): ll = 0, lr = 257, ur = 258, ulIndex = 1; both triangles
					// share the ll-ur diagonal.
					uint ll = nx * (waterFacePerDimension + 1) + nz, lr = (nx + 1) * (waterFacePerDimension + 1) + nz, ur = (nx + 1) * (waterFacePerDimension + 1) + (nz + 1), ulIndex = nx * (waterFacePerDimension + 1) + (nz + 1);
					ditheredIndexes.Add(ll);
					ditheredIndexes.Add(ur);
					ditheredIndexes.Add(lr);
					ditheredIndexes.Add(ur);
					ditheredIndexes.Add(ll);
					ditheredIndexes.Add(ulIndex);
				}
			}
			WaterIB.SetData(ditheredIndexes.ToArray());

			ditheredVertex = null;
			ditheredIndexes = null;

			// Set only after both SetData calls, so DrawEnvironment does not draw this mesh before
			// it is fully written.
			WaterDitheredReady = true;
			GC.Collect();
        }

		/// <summary>
		/// The deep quads are built here synchronously, while the dense mesh is left to the worker;
		/// until the worker finishes, only the deep water is drawn.
		/// </summary>
		public static void ResetWater_Serial() {
			WaterDitheredReady = false;
			rebuildThread.AddTask(new ThreadTask(BuildDitheredWaterCB));
			
			Vector3 waterCenter = new Vector3(LevelData.Current.Size.X / 2, 0.0f, LevelData.Current.Size.Z / 2);
			waterCenter += Vector3.Down * 100.0f / 4.0f;

			int waterSizeLateral = 5120;
			VertexPositionTexture[] vertexDeep = new VertexPositionTexture[WaterDeepVB.VertexCount];
			// Quads 0 to 3 cover the four quadrants, 5120 units out along X and Z, and fill slots
			// 0-5, 6-11, 12-17 and 18-23 of the 24-vertex array.
			AddQuadWaterDeep(waterCenter, vertexDeep, 0, new Vector2(waterSizeLateral, waterSizeLateral));
			AddQuadWaterDeep(waterCenter, vertexDeep, 1, new Vector2(waterSizeLateral, -waterSizeLateral));
			AddQuadWaterDeep(waterCenter, vertexDeep, 2, new Vector2(-waterSizeLateral, -waterSizeLateral));
			AddQuadWaterDeep(waterCenter, vertexDeep, 3, new Vector2(-waterSizeLateral, waterSizeLateral));
			WaterDeepVB.SetData(vertexDeep);

			Draws.Effect.Parameters["LevelCenter2D"].SetValue(new Vector3(LevelData.Current.Size.X / 2, LevelData.Current.Size.Z / 2, Math.Max(LevelData.Current.Size.X / 2, LevelData.Current.Size.Z / 2)));
		}

		static void AddQuadWaterDeep(Vector3 waterCenter, VertexPositionTexture[] vd, int quadIndex, Vector2 quadEdgeOffset) {
			//Clockwise
			Vector3 edgeCorner = new Vector3(quadEdgeOffset.X, 0.0f, quadEdgeOffset.Y);
			// The centre vertex has U = 1 and the outer ones have U = 0, so U falls from the
			// middle toward the edges.
			VertexPositionTexture[] edgePoints = new VertexPositionTexture[] {
				new VertexPositionTexture(waterCenter, Vector2.UnitX * 1.0f),
				new VertexPositionTexture(waterCenter + Vector3.UnitX * quadEdgeOffset.X, Vector2.UnitX * 0.0f),
				new VertexPositionTexture(waterCenter + edgeCorner, Vector2.UnitX * 0.0f),
				new VertexPositionTexture(waterCenter + Vector3.UnitZ * quadEdgeOffset.Y, Vector2.UnitX * 0.0f)
			};

			// Quads 1 and 3 mirror one axis relative to quads 0 and 2, which reverses the turn of
			// the same vertex order. Swapping the order by parity keeps all eight triangles wound
			// alike: for quad 0, the order 0,2,1 runs (0,0)->(a,a)->(a,0), and for quad 1, the
			// order 0,1,2 runs (0,0)->(a,0)->(a,-a).
			if(quadIndex % 2 == 1) {
				quadIndex *= 6;
                vd[quadIndex++] = edgePoints[0];
				vd[quadIndex++] = edgePoints[1];
                vd[quadIndex++] = edgePoints[2];
                vd[quadIndex++] = edgePoints[2];
				vd[quadIndex++] = edgePoints[3];
                vd[quadIndex++] = edgePoints[0];
			}
			else {
				//Counter-clockwise
				quadIndex *= 6;
				vd[quadIndex++] = edgePoints[0];
				vd[quadIndex++] = edgePoints[2];
				vd[quadIndex++] = edgePoints[1];
				vd[quadIndex++] = edgePoints[2];


				vd[quadIndex++] = edgePoints[0];
				vd[quadIndex++] = edgePoints[3];
			}
		}

		static void AddCloudQuad(float x, float z, float sizeLateral, List<VertexPositionTexture> vertices) {
			float height = LevelData.Current.Size.Y + 2500;
			Vector3 corner = Vector3.UnitX * x + Vector3.UnitZ * z;

			// Every coordinate, including the height Size.Y + 2500, is divided by 4.
			vertices.Add(new VertexPositionTexture((corner + Vector3.UnitY * (height)) / 4.0f, Vector2.Zero));
			vertices.Add(new VertexPositionTexture((corner + Vector3.UnitY * (height) + Vector3.UnitX * sizeLateral) / 4.0f, Vector2.UnitX));
			vertices.Add(new VertexPositionTexture((corner + Vector3.UnitY * (height) + (Vector3.UnitX + Vector3.UnitZ) * sizeLateral) / 4.0f, Vector2.One));

			vertices.Add(new VertexPositionTexture((corner + Vector3.UnitY * (height) + Vector3.UnitZ * sizeLateral) / 4.0f, Vector2.UnitY));
			// Count-4 is the first corner and, after this add, Count-3 is the third, so the
			// triangles are corners 0,1,2 and 3,0,2.
			vertices.Add(vertices[vertices.Count - 4]);
			vertices.Add(vertices[vertices.Count - 3]);
		}

		public static void DrawEnvironment() {
			// Null until Reset_Serial has run, so nothing is drawn before the first reset.
			if(CloudsVB == null) {
				return;
			}

			LevelData.Device.RasterizerState = RasterizerState.CullClockwise;

			Draws.Effect.CurrentTechnique = Draws.Effect.Techniques["EnvironmentClouds"];
			Draws.Effect.CurrentTechnique.Passes[0].Apply();
			LevelData.Device.SetVertexBuffer(CloudsVB);
			LevelData.Device.DrawPrimitives(PrimitiveType.TriangleList, 0, CloudsVB.VertexCount / 3);

			Draws.Effect.CurrentTechnique = Draws.Effect.Techniques["EnvironmentWaterDeep"];
			Draws.Effect.CurrentTechnique.Passes[0].Apply();
			LevelData.Device.SetVertexBuffer(WaterDeepVB);
			LevelData.Device.DrawPrimitives(PrimitiveType.TriangleList, 0, WaterDeepVB.VertexCount / 3);

			if(WaterDitheredReady) {
				// Culling is off so both faces of the dense mesh show; this state is still set
				// when the method returns.
				LevelData.Device.RasterizerState = RasterizerState.CullNone;
				Draws.Effect.CurrentTechnique = Draws.Effect.Techniques["EnvironmentWater"];
				Draws.Effect.CurrentTechnique.Passes[0].Apply();
				LevelData.Device.SetVertexBuffer(WaterVB);
				LevelData.Device.Indices = WaterIB;
				// 256*256*6 / 3 = 131072 triangles.
				LevelData.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, WaterVB.VertexCount, 0, WaterIB.IndexCount / 3);
			}
		}
	}
}
