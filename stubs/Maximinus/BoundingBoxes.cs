// Stand-in for the engine's content data type MaximinusDataTypes.BoundingBoxes and its content
// reader: the Tag of each mesh of Models/Tank1 (written by tools/MakeContent).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace MaximinusDataTypes
{
    /// <summary>The bounds of a mesh's vertices after the mesh's bone transform.</summary>
    public class BoundingBoxes
    {
        public BoundingBox BBoxTransformed;
    }

    /// <summary>Reads BBoxTransformed as its Min then Max (two Vector3).</summary>
    public class BoundingBoxesReader : ContentTypeReader<BoundingBoxes>
    {
        protected override BoundingBoxes Read(ContentReader input, BoundingBoxes existingInstance)
        {
            var boxes = existingInstance ?? new BoundingBoxes();
            boxes.BBoxTransformed = new BoundingBox(input.ReadVector3(), input.ReadVector3());
            return boxes;
        }
    }
}
