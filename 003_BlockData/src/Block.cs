using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace BlockData
{
    public class Block
    {
        /// <summary>
        /// Values must fit in 4 bits, because PackInfo keeps only the low nibble. Empty is 15, the
        /// largest value.
        /// </summary>
        public enum Type : int { T0sand = 0, T1vegetation = 1, T2grass = 2, T3white = 3, T4dirt = 4, T5grassDark = 5, T6wood = 6, T7_undef = 7, T8red = 8, T9gold = 9, T10black = 10, T11stone = 11, T12_orange = 12, T13_undef = 13, T14_undef = 14, Empty = 15 };

        public class Vertex
        {
            /// <summary>
            /// Order of normals is important so that we can add index to this one or the one near it
            /// (i.e pairing snow and sand => snow on top of sand, checking if the block above is empty while building a terrain chunk)
            /// The enum stores the code of the normal, while the NormalFromCode class returns the corresponding normal.
            /// To find the corresponding normal code from a normal see the FaceNormal class.
            /// </summary>
            public enum NormalType : int
            {
                /// <summary>
                /// Opposite directions sit in pairs (2k, 2k+1). Code elsewhere relies on this: code
                /// ±1 flips the direction, code / 2 gives the axis, and odd codes are the negative
                /// ones.
                /// </summary>
                Up, Down,
                Right, Left,
                Back, Front
            }

            /// <summary>
            /// Returns a Vector3 representing the normal from a code.
            /// </summary>
            public static Vector3 NormalFromCode(int normalCode)
            {
                switch ((NormalType)normalCode)
                {
                    case NormalType.Up: return Vector3.Up;
                    case NormalType.Down: return Vector3.Down;
                    case NormalType.Right: return Vector3.Right;
                    case NormalType.Left: return Vector3.Left;
                    case NormalType.Back: return Vector3.Backward;
                    case NormalType.Front: return Vector3.Forward;
                    // Codes outside 0-5, including Invalid (6), throw an exception.
                    default: throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Returns a code representing the normal from a Vector3 or a Point3D.
            /// </summary>
            public static byte CodeFromNormal(Point3D normal)
            {
                if (normal == Point3D.FromVector3(Vector3.Down))
                    return (byte)NormalType.Down;

                if (normal == Point3D.FromVector3(Vector3.Left))
                    return (byte)NormalType.Left;

                if (normal == Point3D.FromVector3(Vector3.Forward))
                    return (byte)NormalType.Front;

                if (normal == Point3D.FromVector3(Vector3.Up))
                    return (byte)NormalType.Up;

                if (normal == Point3D.FromVector3(Vector3.Right))
                    return (byte)NormalType.Right;

                if (normal == Point3D.FromVector3(Vector3.Backward))
                    return (byte)NormalType.Back;

                // Only axis-aligned unit vectors are accepted. Anything else throws, with the
                // vector in the message.
                throw new Exception(normal.ToVector3.ToString());
            }
        }

        /// <summary>
        /// Shading is computed by sending a few rays from the center of the face in 4 directions
        /// (ex. for an upward vertex: from center towards -x & +x and -z & +z). <see cref="AmbientInfluenceRadius"/> defines the max length
        /// of these rays and therefore how much they darken the face if the distance is succesively null.
        /// We may also want to send a ray upwards to capture the general influence of the sun, which is the purpose of <see cref="SunInfluenceRadius"/> which is used (has fixed length) upwards only.
        /// </summary>
        public class Shading
        {
            public static readonly int AmbientInfluenceRadius = 3;

            /// <summary>
            /// This is the maximum number of cells the ceiling search climbs. With a limit of 19, a
            /// ceiling at distance 0 gives a factor of 0.1, and no ceiling gives 1.
            /// </summary>
            public static readonly int SunInfluenceRadius = 19;

            /// <summary>
            /// <see cref="VertexData.normalsV3"/>
            /// <see cref="AmbientInfluenceRadius"/>
            /// </summary>
            static readonly Vector3[][] AmbientShadingDirections = new Vector3[6][];

            /// <summary>
            /// This is used to darken downward faces.
            /// </summary>
            static readonly byte VertexNormalTypeDown = (byte)Block.Vertex.NormalType.Down;

            /// <summary>
            /// Get one of the 4 directions of an AmbientShading vector.
            /// We use [0] or [1] .. to get the vector we need.
            /// There will be a vector in the opposite direction that we compute later on.
            /// </summary>
            static readonly Point3D[][] otherNormalsForShading = new Point3D[3][]
            {
                new Point3D[] { VertexData.normalsP3[(int)Block.Vertex.NormalType.Left], VertexData.normalsP3[(int)Block.Vertex.NormalType.Front] },
                new Point3D[] { VertexData.normalsP3[(int)Block.Vertex.NormalType.Up], VertexData.normalsP3[(int)Block.Vertex.NormalType.Front] },
                new Point3D[] { VertexData.normalsP3[(int)Block.Vertex.NormalType.Up], VertexData.normalsP3[(int)Block.Vertex.NormalType.Right] }
            };

            public static void PreCompute()
            {
                // This must run before ComputeShading, otherwise AmbientShadingDirections holds
                // null rows.
                for (int normalCode = 0; normalCode < 6; normalCode++)
                {
                    // We only use 3 normals to pick one of the 6 combinations of shading
                    int IndexOfOtherNormals = normalCode / 2;

                    // Axaxis (Point3D) works better with Block.Locate
                    Point3D otherNormal1P3 = otherNormalsForShading[IndexOfOtherNormals][0];
                    // Only the direction of these vectors matters. The sign of the face normal is
                    // carried by normalsV3 below.
                    Point3D otherNormal2P3 = otherNormalsForShading[IndexOfOtherNormals][1];

                    // Normal1 normal2
                    Point3D op1 = otherNormal1P3 + otherNormal2P3;

                    // Normal1 -normal2
                    Point3D op2 = otherNormal1P3 - otherNormal2P3;

                    // -normal1 normal2 ; -normal1 -normal2
                    Point3D om1 = op1 * -1;
                    // Together these give the four diagonal directions within the face plane.
                    Point3D om2 = op2 * -1;

                    // The multiplication is to make it so that rays rest a little away from the main face, to avoid natural noise
                    float MarginFromBlockSize = 4f;
                    // Adding 4 times the normal tilts each diagonal away from the face before
                    // normalisation. For example, for Up with op1 of (-1,0,-1) the result is the
                    // normalised form of (-1,4,-1).
                    Vector3 p1 = Vector3.Normalize((VertexData.normalsV3[normalCode] * MarginFromBlockSize) + op1.ToVector3);
                    Vector3 p2 = Vector3.Normalize((VertexData.normalsV3[normalCode] * MarginFromBlockSize) + op2.ToVector3);

                    Vector3 m1 = Vector3.Normalize((VertexData.normalsV3[normalCode] * MarginFromBlockSize) + om1.ToVector3);
                    Vector3 m2 = Vector3.Normalize((VertexData.normalsV3[normalCode] * MarginFromBlockSize) + om2.ToVector3);

                    AmbientShadingDirections[normalCode] = new Vector3[] { p1, p2, m1, m2 };
                }
            }

            /// <summary>
            /// Shades a block by sending raycast in 4 directions towards neighbors.
            /// Longer distances towards found <see cref="Type">block types</see> exponentially augment the brightness of the face.
            /// So for each direction from center of a face, we augment brightness if there is a terrain caracteristic (special treatment for non-empty blocks).
            /// </summary>
            /// <param name="position"></param>
            /// <param name="normalCode"></param>
            /// <param name="computedShading"></param>
            public static void ComputeShading(ref Point3D position, ref byte normalCode, FaceInfo faceInfo, out byte computedShading)
            {
                faceInfo.tmpStartPosFloat.X = position.X;
                faceInfo.tmpStartPosFloat.Y = position.Y;
                faceInfo.tmpStartPosFloat.Z = position.Z;

                // length of AmbientOcclusionRas 0-1 but not linear
                LevelData.Current.ComputeAmbientOcclusionLength(faceInfo.tmpStartPosFloat, ref AmbientShadingDirections[normalCode][0], out faceInfo.tmpAOdist0);
                LevelData.Current.ComputeAmbientOcclusionLength(faceInfo.tmpStartPosFloat, ref AmbientShadingDirections[normalCode][1], out faceInfo.tmpAOdist1);
                LevelData.Current.ComputeAmbientOcclusionLength(faceInfo.tmpStartPosFloat, ref AmbientShadingDirections[normalCode][2], out faceInfo.tmpAOdist2);
                LevelData.Current.ComputeAmbientOcclusionLength(faceInfo.tmpStartPosFloat, ref AmbientShadingDirections[normalCode][3], out faceInfo.tmpAOdist3);

                // Average distance of the 4 AO rays
                faceInfo.tmpAOratio = (faceInfo.tmpAOdist0 + faceInfo.tmpAOdist1 + faceInfo.tmpAOdist2 + faceInfo.tmpAOdist3) / 4.0f;

                // The ratio 0-1 relative to Shading.AmbientInfluenceRadius
                faceInfo.tmpAOratio = faceInfo.tmpAOratio / Shading.AmbientInfluenceRadius;

                // AO should not be linearly propagated nor nullified even if a block is < 1
                // Almost feels like global illumination by doing that
                faceInfo.tmpAOratio *= faceInfo.tmpAOratio;

                // The sun factor multiplies the ambient term. It scales it by between 0.1 and 1
                // and never raises it.
                AddSunRayInfluence(ref position, ref faceInfo.tmpAOratio, faceInfo);

                // Down should be the darkest
                if (normalCode == VertexNormalTypeDown)
                    faceInfo.tmpAOratio *= 0.4f;

                // The result is truncated to 0-15 so that it fits the 4-bit shading field in
                // PackInfo. A ratio of 1 gives 15, and 0.4 gives 6. A ratio above 1 would overflow
                // into the random bits.
                computedShading = (byte)(faceInfo.tmpAOratio * 15);
            }

            /// <summary>
            /// A ceiling above the position reduces the shading down to a tenth of its value.
            /// The closer the ceiling, the darker the face (distance ratio raised to the power 1.5).
            /// </summary>
            /// <param name="position"></param>
            /// <param name="currentShading"></param>
            public static void AddSunRayInfluence(ref Point3D position, ref float currentShading, FaceInfo faceInfo)
            {
                // Ray that determines the distance between the block and a ceiling above it that hides the sun
                // We don't use normal vars because we have to propagate it's state through this function.
                faceInfo.tmpDistanceToCeiling = Shading.SunInfluenceRadius;
                faceInfo.tmpYsunRay = position.Y;
                // This runs SunInfluenceRadius + 1 times. When no ceiling is found, the distance
                // stays at the full radius.
                for (int i = 0; i <= Shading.SunInfluenceRadius; i++)
                {
                    // A ceiling is found when the whole 2x2x2 cube around the ray is solid
                    if (LevelData.Current.IsSolid(position.X, faceInfo.tmpYsunRay, position.Z) && LevelData.Current.IsSolid(position.X - 1, faceInfo.tmpYsunRay, position.Z)
                     && LevelData.Current.IsSolid(position.X, faceInfo.tmpYsunRay - 1, position.Z) && LevelData.Current.IsSolid(position.X - 1, faceInfo.tmpYsunRay - 1, position.Z)
                     && LevelData.Current.IsSolid(position.X, faceInfo.tmpYsunRay, position.Z - 1) && LevelData.Current.IsSolid(position.X - 1, faceInfo.tmpYsunRay, position.Z - 1)
                     && LevelData.Current.IsSolid(position.X, faceInfo.tmpYsunRay - 1, position.Z - 1) && LevelData.Current.IsSolid(position.X - 1, faceInfo.tmpYsunRay - 1, position.Z - 1))
                    {
                        faceInfo.tmpDistanceToCeiling = i;
                        break;
                    }

                    faceInfo.tmpYsunRay++;
                }

                // Ratio to adjust the sun visibility
                faceInfo.tmpSunRayShading = (float)faceInfo.tmpDistanceToCeiling / Shading.SunInfluenceRadius;

                // For example, a distance of 5 out of 19 gives a ratio of about 0.263, a power-1.5
                // value of about 0.135, and a Lerp of about 0.22.
                faceInfo.tmpSunRayShading = (float)Math.Pow(faceInfo.tmpSunRayShading, 1.5);

                currentShading *= MathHelper.Lerp(.1f, 1f, faceInfo.tmpSunRayShading);
            }

            public static void AddSunRayInfluence_QuickApproximation(ref Point3D position, out byte shading, FaceInfo faceInfo)
            {
                // Ray that determines the distance between the block and a ceiling above it that hides the sun
                faceInfo.tmpDistanceToCeiling = Shading.SunInfluenceRadius;
                faceInfo.tmpYsunRay = position.Y;
                for (int i = 0; i <= Shading.SunInfluenceRadius; i++)
                {
                    // This checks a single column only, so it is cheaper and finds ceilings
                    // earlier than the 2x2x2 test.
                    if (LevelData.Current.IsSolid(position.X, faceInfo.tmpYsunRay, position.Z))
                    {
                        faceInfo.tmpDistanceToCeiling = i;
                        break;
                    }

                    faceInfo.tmpYsunRay++;
                }

                // Ratio to adjust the sun visibility
                faceInfo.tmpSunRayShading = (float)faceInfo.tmpDistanceToCeiling / Shading.SunInfluenceRadius;

                faceInfo.tmpSunRayShading = (float)Math.Pow(faceInfo.tmpSunRayShading, 1.5);
                // The result is 1 with a ceiling right at the start, and 15 with an open sky.
                shading = (byte)(MathHelper.Lerp(0.1f, 1f, faceInfo.tmpSunRayShading) * 15);
            }
        }

        #region Declarations
        /// <summary>
        /// With a size of 50, a chunk-local coordinate lies between 0 and 49.
        /// </summary>
        public static readonly Point3D ChunkSize = Point3D.One * 50;

        public static readonly int ChunkMaxItems = ChunkSize.X * ChunkSize.Y * ChunkSize.Z;

        public static readonly int[] PowersOf2 = new int[17];
        public static readonly float[] PowersOf2Inverse = new float[17];

        /// <summary>
        /// Vertex is our input in the ShaderProgram during rendering.
        /// We have multiple structures Vertex with their own VertexDeclaration for the input with multiple settings.
        /// This one reads (compression) position shift AND color + shading + light.
        /// </summary>
        public struct VertexBaking : IVertexType
        {
            #region Declarations

            public Byte4 Word1;

            /// <summary>
            /// Computed once in build mode so that we can easily reSend those informations to GPU in run mode.
            /// </summary>
            public float Word3;

            /// <summary>
            /// Allow that much rand vertex definition to be used in shader (a channel/shift has 8 bits = 0-255).
            /// Exponential relation to allow more human readable paramaters (you don't want 5 or 40 you want 1-8-16-32-64 ...) i.e Bitmap 4096+ or less than 64 width.
            /// </summary>
            public static int MaxRandomField = (int)Math.Pow(2, 8);

            /// <summary>
            /// On the GPU the second word is a full 4-byte float, so each vertex takes 8 bytes in
            /// memory but 7 bytes in storage.
            /// </summary>
            public const int
                BytesForWord1 = 4, // Packed position
                BytesForWord2 = 3, // Packed type, normal, shading and random
                BytesPerVertexStored = BytesForWord1 + BytesForWord2, // Better than 12bytes, not bad at all
                BytesPerVertexLiveMem = BytesForWord1 + BytesForWord1; // 8 better because divisible with 4bytes

            /// <summary>
            /// Word1 is read as Position index 1 and Word3 as Position index 3. The 4-byte offset
            /// matches the size of Byte4.
            /// </summary>
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
            (
                            new VertexElement(0, VertexElementFormat.Byte4, VertexElementUsage.Position, 1),
                            new VertexElement(4, VertexElementFormat.Single, VertexElementUsage.Position, 3)
            );
            #endregion

            #region Implemented VertexType Methods
            /// <summary>
            /// Return a randmo value usign our field size for the rand parameter gen() for multiple primitives.
            /// </summary>
            /// <param name="rand"></param>
            /// <returns></returns>
            public static int GetRandom(Random rand)
            {
                // Random.Next(n) excludes n, so the result lies between 0 and 254.
                return rand.Next(MaxRandomField - 1);
            }

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            /// <summary>
            /// Recreates a float from 3 bytes of the stream
            /// </summary>
            static float UnpackScalar(byte[] vertices, int indexOfFirstByte)
            {
                // This is a 24-bit little-endian integer. It is exact as a float, because float
                // holds integers up to 2^24 exactly.
                return vertices[0 + indexOfFirstByte] + (vertices[1 + indexOfFirstByte] << 8) + (vertices[2 + indexOfFirstByte] << 16);
            }

            public void ReadFromByteStream(byte[] vertices, int indexOfVertex)
            {
                // The bytes are stored little-endian, with byte 0 as the lowest, which is the X
                // component of Byte4.
                this.Word1.PackedValue = ((uint)vertices[3 + indexOfVertex] << 24) + ((uint)vertices[2 + indexOfVertex] << 16) + ((uint)vertices[1 + indexOfVertex] << 8) + (vertices[0 + indexOfVertex]);
                // Word3 starts straight after the 4 bytes of Word1, so each stored vertex takes 7
                // bytes.
                this.Word3 = UnpackScalar(vertices, indexOfVertex + BytesForWord1);
            }
            #endregion

            #region Public Methods

            /// <summary>
            /// Set the info concerning a vertex, using the corner pos from FacePoints as a vertex offset.
            /// </summary>
            public void Set(ref Point3D positionPart1, FaceInfo faceInfo)
            {
                faceInfo.tmpVertexPosFinal.X = positionPart1.X + faceInfo.tmpVertexPos.X;
                faceInfo.tmpVertexPosFinal.Y = positionPart1.Y + faceInfo.tmpVertexPos.Y;
                faceInfo.tmpVertexPosFinal.Z = positionPart1.Z + faceInfo.tmpVertexPos.Z;

                // The position must be packed first, because ComputeShading reuses faceInfo's
                // shared temporaries.
                PackPosition(ref faceInfo.tmpVertexPosFinal, out Word1, faceInfo);
                Shading.ComputeShading(ref faceInfo.tmpVertexPosFinal, ref faceInfo.tmpFaceNormal, faceInfo, out faceInfo.tmpInitialShading);

                PackInfo(ref faceInfo.tmpFaceColor, ref faceInfo.tmpFaceNormal, ref faceInfo.tmpInitialShading, ref faceInfo.tmpRandomField, out Word3);
            }
            #endregion

            public void ReArrange(int vertexOfFace, FaceInfo faceInfo, ref VertexBaking otherVertex)
            {
                // When the face is rebuilt, the shading is computed again from the current level
                // and repacked only if it changed.
                if (faceInfo.ReComputeShading)
                {
                    // IndexChanged means this slot now takes its data from otherVertex.
                    if (faceInfo.IndexChanged) this.Word1 = otherVertex.Word1; // Positions are all correct, just need to get the valid normals (direction pointing for lighting computation in shader)

                    otherVertex.UnpackAllInfo(out faceInfo.PreviousType
                        , out faceInfo.PreviousNormalCode
                        , out faceInfo.PreviousShading
                        , out faceInfo.PreviousRandom, faceInfo);

                    switch (vertexOfFace)
                    {
                        case 0: faceInfo.reArrangedVertexPos = faceInfo.P0; break;
                        case 1: faceInfo.reArrangedVertexPos = faceInfo.P1; break;
                        case 2: faceInfo.reArrangedVertexPos = faceInfo.P2; break;
                        // Vertex 3 has no cached point, so its position is decoded from the packed
                        // data.
                        case 3:
                            {
                                faceInfo.reArrangedVertexPos.X = 0;
                                faceInfo.reArrangedVertexPos.Y = 0;
                                faceInfo.reArrangedVertexPos.Z = 0;

                                otherVertex.UnpackPosition(ref faceInfo.reArrangedVertexPos, faceInfo);
                                break;
                            }
                        default:
                            throw new NotSupportedException();
                    }

                    Block.Shading.ComputeShading(ref faceInfo.reArrangedVertexPos, ref faceInfo.PreviousNormalCode, faceInfo, out faceInfo.NewShading);

                    // An unchanged shading value keeps the packed Word3 as it is, so only its copy
                    // is needed when the index moved.
                    if (faceInfo.NewShading == faceInfo.PreviousShading)
                    {
                        if (faceInfo.IndexChanged)
                            this.Word3 = otherVertex.Word3;
                    }
                    else
                    {
                        PackInfo(ref faceInfo.PreviousType, ref faceInfo.PreviousNormalCode, ref faceInfo.NewShading, ref faceInfo.PreviousRandom, out this.Word3);
                    }
                }
                else if (faceInfo.IndexChanged)
                {
                    Word1 = otherVertex.Word1;
                    Word3 = otherVertex.Word3;
                }
            }


            #region PackedInfo

            /// <summary>
            /// Packs the type (4 bits), the normal code (4 bits), the shading (4 bits)
            /// and the random selection between primitives (remaining bits) into one value.
            /// </summary>
            public static void PackInfo(
                ref byte type,
                ref byte normalCode,
                ref byte shading,
                ref int randomField,
                out float Word3)
            {
                // For example, type 2, normal 1 and shading 9 give 2 + 16 + 2304 = 2322. No
                // masking is done, so each field must already be within 0-15. The sum must stay
                // below 2^24, the exact-integer limit of a float, so randomField must be below
                // 4096.
                Word3 = type + (normalCode << 4) + (shading << 8) + (randomField << 12);
            }

            /// <summary>
            /// Reverse of UnpackPosition (bitwise transformation)
            /// </summary>
            static void PackPosition(ref Point3D position, out Byte4 Word1, FaceInfo faceInfo)
            {
                // This packs 10+11+11 bits into 32. Y takes 10 bits, and X and Z take 11 bits
                // each, so the coordinates must lie between 0 and 1023 for Y and 0 and 2047 for X
                // and Z. Negative values or anything above those limits will corrupt the
                // neighbouring fields.
                faceInfo.PackedX = position.Y >> 2; // y[2-9]
                faceInfo.PackedY = ((position.Y & 3) << 6) | position.Z >> 5; // y[0-1], z[5-10]
                faceInfo.PackedZ = ((position.Z & 31) << 3) | position.X >> 8; // z[0-4], x[8-10]
                faceInfo.PackedW = position.X & 255;  // x[0-7]

                Word1 = new Byte4(faceInfo.PackedX, faceInfo.PackedY, faceInfo.PackedZ, faceInfo.PackedW);
            }

            /// <summary>
            /// WARNING unpackInfo can be reused, only in this function.
            /// </summary>
            public void UnpackAllInfo(
                  out byte type,
                  out byte normalCode,
                  out byte previousShading,
                  out int previousRandom
                , FaceInfo faceInfo)
            {
                // The cast is exact only while Word3 is an integer-valued float below 2^24.
                faceInfo.unpackInfo = (int)this.Word3;

                previousRandom = faceInfo.unpackInfo >> 12; // bits above the first 12 are random
                previousShading = (byte)((faceInfo.unpackInfo >> 8) & 15); // 15 is 0000 1111 used as a mask
                normalCode = (byte)((faceInfo.unpackInfo >> 4) & 15);
                type = (byte)(faceInfo.unpackInfo & 15);
            }

            /// <summary>
            /// Returns the normal code stored in Word3.
            /// </summary>
            public byte UnpackNormal(FaceInfo faceInfo)
            {
                return (byte)(((int)this.Word3 >> 4) & 15);
            }

            /// <summary>
            /// Reorder only the position of a new vertex.
            /// </summary>
            public void UnpackPosition(ref Point3D pos, FaceInfo faceInfo)
            {
                faceInfo.PackedWord1 = this.Word1.ToVector4();
                // This reverses PackPosition. For example, X = 300 packs to W = 44 with the high
                // bits 1 in the low three bits of Z, and 44 + (1 << 8) gives 300 again.
                pos.X = (int)faceInfo.PackedWord1.W;
                pos.Z = (int)faceInfo.PackedWord1.Z >> 3;
                pos.X += ((int)faceInfo.PackedWord1.Z - (pos.Z << 3)) << 8;
                pos.Y = (int)faceInfo.PackedWord1.Y >> 6;
                pos.Z += ((int)faceInfo.PackedWord1.Y - (pos.Y << 6)) << 5;
                pos.Y += (int)faceInfo.PackedWord1.X << 2;
            }
            #endregion
        }



        /// <summary>
        /// Triangle/Face/Primitive color is not computed until rendering,
        /// in ContentReader we read the number and access the corresponding color in this array
        /// </summary>
        /// <param name="Effect"></param>
        /// <param name="DirectionalLight0"></param>
        /// <param name="DirectionalLight1"></param>
        /// <param name="DirectionalLight2"></param>
        /// <param name="DiffuseColor"></param>
        /// <param name="EmissiveColor"></param>
        /// <param name="blockColors"></param>
        public static void PreCompute(Effect Effect, DirectionalLight DirectionalLight0, DirectionalLight DirectionalLight1, DirectionalLight DirectionalLight2, Vector3 DiffuseColor, Vector3 EmissiveColor, Vector3[] blockColors)
        {
            Effect.Parameters["BlockColors"].SetValue(blockColors);

            // There is one entry per block colour, and it is passed to the shader with the same
            // indexing as BlockColors.
            float[] PrecomputedColorRandomizationAmount = new float[blockColors.Length];
            int[] PreComputedColorRandomizationIsShadeOfGrey = new int[blockColors.Length];

            for (int i = 0; i < blockColors.Length; i++)
            {
                Vector3 color = blockColors[i];

                // This is a fourth root of the brightest channel. For example, white gives 0.15
                // and a channel of 0.0625 gives 0.075.
                float colorMax = 0.15f * (float)Math.Sqrt(Math.Sqrt(Math.Max(color.X, Math.Max(color.Y, color.Z))));
                bool shadeOfGrey = MathHelper.Distance(color.X, color.Y) < .1f && MathHelper.Distance(color.Y, color.Z) < .1f;
                bool darkShadeOfgrey = shadeOfGrey && color.X < 0.5f;
                // The branches are exclusive and checked in order. A grey colour between 0.5 and
                // 0.8 on X takes the 2x case. A grey colour at exactly 0.5 gets no change.
                if (darkShadeOfgrey)
                    colorMax *= 0.25f;
                else if (shadeOfGrey && color.X > 0.8f)
                    colorMax *= 3f;
                else if (shadeOfGrey && color.X > 0.5f)
                    colorMax *= 2f;
                else if (color == Vector3.UnitX || color == Vector3.UnitY || color == Vector3.UnitZ)
                    colorMax *= 3f;

                // A negative amount marks dark greys for the shader. The magnitude is still the
                // randomisation strength.
                PrecomputedColorRandomizationAmount[i] = colorMax * (darkShadeOfgrey ? -1 : 1);
                PreComputedColorRandomizationIsShadeOfGrey[i] = shadeOfGrey ? 1 : 0;
            }

            Effect.Parameters["PreComputedColorRandomizationAmounts"].SetValue(PrecomputedColorRandomizationAmount);
            Effect.Parameters["PreComputedColorRandomizationIsShadeOfGrey"].SetValue(PreComputedColorRandomizationIsShadeOfGrey);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Runtime or buildtime, but always required
        /// </summary>
        public static void LoadContent()
        {
            for (int i = 0; i < PowersOf2.Length; i++)
            {
                // Index 16 gives 65536. The arrays hold 17 entries for exponents 0 to 16.
                PowersOf2[i] = (int)Math.Pow(2, i);
                PowersOf2Inverse[i] = 1f / PowersOf2[i];
            }
        }
        #endregion

        public struct BlockAndColor
        {
            #region Declarations

            /// <summary>
            /// The constant counts 4 + 12 + 1 bytes, which is not the in-memory size of this
            /// struct.
            /// </summary>
            public const int SizeBytes = 4 + 4 * 3 + 1; // 17

            public readonly Point3D Position;
            public readonly float ColorCode;
            public readonly float Shading;
            public readonly int Random;
            public readonly bool IsVisible;
            #endregion

            #region Constructors
            public BlockAndColor(Point3D position, Type colorCode, byte shading, int random, bool isVisible)
            {
                Position = position;
                ColorCode = (int)colorCode;
                Shading = shading;
                Random = random;
                IsVisible = isVisible;
            }
            #endregion

            #region Methods
            /// <summary>
            /// Equality compares only Position. Colour, shading, random and visibility are ignored.
            /// </summary>
            public static bool operator ==(BlockAndColor p1, BlockAndColor p2)
            {
                return p1.Position == p2.Position;
            }

            public static bool operator !=(BlockAndColor p1, BlockAndColor p2)
            {
                return p1.Position != p2.Position;
            }

            public override bool Equals(object obj) { return this == (BlockAndColor)obj; }

            public override int GetHashCode()
            {
                // This hash is not derived from Position, so the equality and hashing used by
                // dictionaries and sets may not agree.
                return base.GetHashCode();
            }
            #endregion
        }

    }
}
