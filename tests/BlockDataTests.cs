using BlockData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BlockDataTests
    {
        [Fact]
        public void StoredVertexDecodesToCornerTypeNormalShadingAndRandom()
        {
            // Corner (X 300, Y 5, Z 40); type 2, normal Up (0), shading 15, random 7: the 7 bytes of the level format.
            var bytes = new byte[] { 5 >> 2, ((5 & 3) << 6) | (40 >> 5), ((40 & 31) << 3) | (300 >> 8), 300 & 255, 0x02, 0x7F, 0x00 };
            var vertex = new Block.VertexBaking();
            var info = new FaceInfo();
            vertex.ReadFromByteStream(bytes, 0);

            var corner = new Point3D();
            vertex.UnpackPosition(ref corner, info);
            vertex.UnpackAllInfo(out byte type, out byte normal, out byte shading, out int random, info);

            Assert.Equal(new Point3D(300, 5, 40), corner);
            Assert.Equal(new[] { 2, 0, 15, 7 }, new[] { type, normal, shading, random });
        }
    }
}
