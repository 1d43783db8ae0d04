// Stand-in for the engine's 3D drawing helpers (Maximinus.Drawing3D_V2): render targets,
// instancing bindings and model mesh lookup.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Maximinus
{
    public static class Drawing3D_V2
    {
        /// <summary>Colour target without mips; by default with depth and discarded (cleared) when bound.</summary>
        public static RenderTarget2D NewRenderTarget(int width, int height,
            DepthFormat depthFormat = DepthFormat.Depth24Stencil8,
            RenderTargetUsage usage = RenderTargetUsage.DiscardContents)
        {
            return new RenderTarget2D(MaximinusGame.Instance.GraphicsDevice, width, height, false,
                SurfaceFormat.Color, depthFormat, 0, usage);
        }

        /// <summary>Geometry in stream 0, per-instance data in stream 1 (frequency 1).</summary>
        public static VertexBufferBinding[] CreateVertexBufferBinding(VertexBuffer geometry, VertexBuffer perInstance)
        {
            return new[] { new VertexBufferBinding(geometry, 0, 0), new VertexBufferBinding(perInstance, 0, 1) };
        }

        public static ModelMeshPart FindMesh_CheckOnlyOnePart(Model model, string meshName)
        {
            ModelMesh mesh = model.Meshes[meshName];
            if (mesh.MeshParts.Count != 1)
                throw new InvalidOperationException("Mesh " + meshName + " has " + mesh.MeshParts.Count + " parts, expected one");
            return mesh.MeshParts[0];
        }
    }
}
