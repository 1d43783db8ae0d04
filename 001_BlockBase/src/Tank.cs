/*
 * Builds one combined tank mesh from a content model and draws every player's tank with a single
 * instanced call. LoadContent must run first. It picks the player colors, prepares the flag
 * texture and reads the model's bounds. It then copies each named mesh into one non-indexed
 * triangle list, where each vertex carries a part index, a position relative to a bounding box and
 * baked ambient shading, and appends the generated track links before uploading the vertex and
 * index buffers. Mesh building passes state between calls through static fields (BoxBase,
 * AdditionalAmbientShading, the cannon, wheel and flag offsets), so the order of the part calls
 * matters. Each frame, DrawAll fills one instance slot per player from that player's movement
 * state, uploads the slots and issues the draw, while Flag.PreRender redraws the per-player flag
 * texture whenever it is flagged out of date.
 */
using BlockData;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using static BlockBase.SpecialBlocks;

using Maximinus;
using static BlockBase.MenusBlock;

namespace BlockBase
{
    /// <summary>
    /// Each Player owns one Tank, which holds only that player reference; all geometry, GPU buffers
    /// and effect setup are static and shared by every tank.
    /// </summary>
    public class Tank
    {
        /// <summary>
        /// Every model coordinate read from vertices or bounding boxes is multiplied by this before
        /// use; for example a BASE_BOX Max.Z of 4 gives a BoundFront of 2.
        /// </summary>
        public const float ScaleFromModel = .5f;

        /// <summary>
        /// Part indices are written into every mesh vertex (VertexModel.PartIndex) and sent to the
        /// effect as TankIndex* parameters, so changing a value changes how the shader tells parts
        /// apart. Track link vertices use negative fractional indices instead, so they never equal
        /// these.
        /// </summary>
        public const int IndexBaseDarker = 0;
        public const int IndexBase = 1;
        public const int IndexBaseNoColor = 2;
        public const int IndexWheelFL = 3;
        public const int IndexWheelFR = 4;
        public const int IndexWheelRL = 5;
        public const int IndexWheelRR = 6;
        public const int IndexTurret = 16;
        public const int IndexCannon = 17;
        public const int IndexCannonStart = 18;
        public const int IndexCannonEnd = 19;
        public const int IndexFlag = 20;
        public const int IndexFlagPole = 21;
        public const int IndexAntenna = 22;
        public const int IndexFlagSupportLeft = 24;
        public const int IndexFlagSupportRight = 25;
        public const int IndexTurretControls = 26;
        public const int IndexTurretControlsNoColor = 27;
        public const int IndexTurretControlsGlass = 28;
        public const int IndexTurretSupport = 29;

        /// <summary>
        /// Filled by LoadContent from the scaled maximum corner of BASE_BOX and from the turret;
        /// they stay zero until it runs, and Tracks.CreateVBI reads them.
        /// </summary>
        public static float BoundLeft;
        public static float BoundFront;
        public static float BoundUp;
        public static float BoundTurretUp;
        public static float ScaleIndependentFactor;
        /// <summary>
        /// Derived in LoadContent as 2.5 times BoundFront.
        /// </summary>
        public static float Collision_TankTank_SphereRadius;
        /// <summary>
        /// Cannon measurements set while the CANNON part is built and reused for the CANNON_START,
        /// CANNON_END and CANNON_ROTULE offsets.
        /// </summary>
        public static float CannonStartHeight;
        public static float CannonLength;
        public static float CannonStartInForward;
        /// <summary>
        /// Set while FLAG_POLE is built: the scaled bottom of the pole and its height.
        /// </summary>
        public static float FlagMinHeight;
        public static float FlagPoleLength;
        /// <summary>
        /// Shared scratch box. LoadContent first stores the unscaled BASE_BOX bounds here, then
        /// each CreateVBIforPart call overwrites it with a scaled box for most parts and shifts it
        /// by the part's offset. Parts outside that list (wheels, flag pole) reuse the box left by
        /// the previous call, shifted again by their own offset.
        /// </summary>
        static BoundingBox BoxBase;
        /// <summary>
        /// Center of the wheel mesh in scaled units; wheel vertices are moved by its negative so
        /// each wheel copy is centered on the origin.
        /// </summary>
        public static Vector3 WheelInitialOffset;
        public static Vector3 FlagInitialOffset;
        /// <summary>
        /// Scale, slight Y rotation and placement at the turret controls, built from the
        /// TURRET_CONTROLS_NOCOLOR box.
        /// </summary>
        public static Matrix AvatarInitialTransform;

        /// <summary>
        /// Dynamic per-instance buffer with one Vertex per player; Instances is its CPU copy,
        /// rewritten and re-uploaded each frame by DrawAll.
        /// </summary>
        static Microsoft.Xna.Framework.Graphics.DynamicVertexBuffer InstancesVB;
        static Vertex[] Instances;
        /// <summary>
        /// Pairs the shared mesh buffer with the instance buffer so one draw call renders every
        /// tank.
        /// </summary>
        static Microsoft.Xna.Framework.Graphics.VertexBufferBinding[] VertexBufferBinding;

        /// <summary>
        /// Keeps a single render target holding one 64-pixel square flag per player, stacked
        /// vertically by player index, which the effect samples as TankFlag.
        /// </summary>
        public class Flag
        {
            public static Texture2D MaximinusFace;
            static RenderTarget2D Render;
            /// <summary>
            /// Edge length in pixels of each flag square; the render target is Size wide and Size *
            /// MaxPlayers tall.
            /// </summary>
            static readonly int Size = 64;

            /// <summary>
            /// Set to false by other code to ask for a rebuild; PreRender sets it back to true at
            /// the start of the rebuild.
            /// </summary>
            public static bool UpToDate = true;

            /// <summary>
            /// Must run before PreRender can draw anything, because Render stays null until then.
            /// </summary>
            public static void LoadContent()
            {
                MaximinusFace = Maximinus.MaximinusGame.ContentManager.Load<Texture2D>("UI/MyFace");

                // A texture containing all the flags, one below the other, one per player.
                Render = Maximinus.Drawing3D_V2.NewRenderTarget(Size, Size * Player.MaxPlayers, 0);

                // The target is bound to the effect once here; later redraws go into the same
                // target, so the effect sees them without being bound again.
                Draws.Effect.Parameters["TankFlag"].SetValue(Render);
            }

            public static void PreRender()
            {
                // Guards against PreRender being called before LoadContent created the target.
                if (Render == null)
                    return;

                // Check if the flags need to be rebuilt
                if (!UpToDate && NetPlayerList.UpToDate)
                {
                    // The whole rebuild holds NetPlayerList.RenderUpToDateLock, so any other code
                    // taking that lock waits until the flags are drawn. The rebuild also waits
                    // until NetPlayerList reports itself up to date.
                    lock (NetPlayerList.RenderUpToDateLock)
                    {
                        // Cleared before drawing, so a later request that sets it to false again
                        // triggers a fresh rebuild.
                        UpToDate = true;
                        // Rebuild the flags.

                        MaximinusGame.Draw2D.Device.SetRenderTarget(Render);
                        // Clearing to transparent leaves the row of any player not drawn below
                        // fully transparent.
                        MaximinusGame.Draw2D.Device.Clear(Color.Transparent);
                        SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                        // Each player draws into its own row; for example index 3 covers y from
                        // 192 to 255.
                        foreach (var player in Player.Instances) {
                            try {
                                var rectHere = new Rectangle(0, Size * player.Index, Size, Size);
                                Texture2D picture = null;
                                Color default_picture_color = Color.White;
                                // Outside a network game the local player shows its gamer picture
                                // and every other player shows a white texture tinted with a block
                                // color. Random.Next(Length - 1) gives an index from 0 to Length -
                                // 2.
                                if (!NetGame.IsNetworkGame)
                                {
                                    if (player.IsTheLocalPlayer)
                                    {
                                        picture = Player.LocalPlayerGamerPicture;
                                    }
                                    else
                                    {
                                        picture = MaximinusGame.Draw2D.BlankTex;
                                        default_picture_color = new Color(Draws.BlockColors[Utils.Random.Next(Draws.BlockColors.Length - 1)]);
                                    }
                                }
                                else
                                {
                                    // In a network game a player with no NetPlayer, or whose
                                    // picture has not arrived, is drawn with Transparent tint,
                                    // which also hides the border drawn below.
                                    if (player.NetPlayer == null || !player.NetPlayer.RemotePictureReceived)
                                    {
                                        // Hide the flag
                                        picture = MaximinusGame.Draw2D.BlankTex;
                                        default_picture_color = Color.Transparent;
                                    }
                                    else
                                    {
                                        // A player who has left the session keeps a plain white
                                        // square.
                                        picture = player.NetPlayer.IsInSession ? player.NetPlayer.Picture : MaximinusGame.Draw2D.BlankTex;
                                    }
                                }

                                // A black square fills the row, then the rectangle shrinks by 2
                                // pixels on each side (64 becomes 60 wide, starting at x 2), so
                                // the white fill and the picture leave a 2-pixel black border.
                                SB.Draw(MaximinusGame.Draw2D.BlankTex, rectHere, Color.Black);

                                rectHere.X += 2; rectHere.Y += 2;
                                rectHere.Width -= 4; rectHere.Height -= 4;

                                // White is drawn under the picture so a picture with transparent
                                // parts shows white, not black.
                                SB.Draw(MaximinusGame.Draw2D.BlankTex, rectHere, Color.White);
                                SB.Draw(picture, rectHere, default_picture_color);
                            }
                            catch (Exception) {
                            }
                        }

                        // After the loop the render target is reset to null so later drawing goes
                        // back to the back buffer.
                        SB.End();
                        MaximinusGame.Draw2D.Device.SetRenderTarget(null);
                    }
                }
            }
        }

        /// <summary>
        /// One RGB color per player slot, uploaded as the whole TankColors array by SendNewColors.
        /// </summary>
        public static readonly Vector3[] Colors = new Vector3[Player.MaxPlayers];
        /// <summary>
        /// Multiplier applied to the baked ambient term of every vertex built by later
        /// CreateVBIforPart calls; LoadContent sets it before each group of parts.
        /// </summary>
        static float AdditionalAmbientShading = 1f;

        /// <summary>
        /// Uploads all player colors at once; call it after any change to Colors.
        /// </summary>
        public static void SendNewColors()
        {
            Draws.Effect.Parameters["TankColors"].SetValue(Colors);
        }

        /// <summary>
        /// Maps a color byte to a hue ratio, for example 128 becomes about 0.502, turns it into a
        /// color through the garage's ratio-to-color function and uploads the whole array.
        /// </summary>
        public static void SetCustomColorAndSendNewColors(int playerIndex, byte newColor)
        {
            var hueRatio = (newColor / 255f);
            Colors[playerIndex] = MenusBlock.Garage.ColorByRatioStatic(hueRatio).ToVector3();

            SendNewColors();
        }

        /// <summary>
        /// Returns true if any earlier ratio lies strictly within 0.1 of the candidate; for example
        /// 0.45 against 0.42857 differs by about 0.021 and counts as already chosen.
        /// </summary>
        static bool RandomColorAlreadyChosen(float ratio, List<float> randomColors)
        {
            float randomColor;
            foreach (var randomColorBoxed in randomColors)
            {
                randomColor = randomColorBoxed;
                if (Math.Abs(ratio - randomColor) < .1)
                {
                    return true;
                }
            }

            return false;
        }

        static Microsoft.Xna.Framework.Graphics.EffectTechnique technique;

        /// <summary>
        /// Loads everything the tank needs and must run before DrawAll or Flag.PreRender. The order
        /// is colors, flag target, instance buffer, the model data copy, the per-part build,
        /// tracks, GPU buffers, then effect parameters.
        /// </summary>
        public static void LoadContent()
        {
            var randomColors = new List<float>();
            for (int p = 0; p < Player.MaxPlayers; p++)
            {
                // Player 0 always gets the fixed ratio; every other player draws random ratios
                // until one is at least 0.1 away from all earlier choices. Utils.RandomReset is
                // called after every draw, including for player 0.
                float colorRatio = 0;
                int count = 0, max = 10;
                do
                {
                    colorRatio = ( p == 0 ? .42857143f : Utils.RandomRatio );
                    Utils.RandomReset(Utils.Random.Next(100000));

                    if ( !RandomColorAlreadyChosen(colorRatio, randomColors) )
                        break;
                }
                while (count++ < max);
                // Added even when it collided, so later players are also compared against it.
                randomColors.Add(colorRatio);
                
                Colors[p] = MenusBlock.Garage.ColorByRatioStatic(colorRatio).ToVector3();
            }

            Flag.LoadContent();

            // Cached once here so DrawAll can switch to it each frame.
            technique = Draws.Effect.Techniques["Tank"];

            Microsoft.Xna.Framework.Graphics.Model model = MaximinusGame.ContentManager.Load<Microsoft.Xna.Framework.Graphics.Model>("Models/Tank1");
            
            // One instance slot per player, so Instances.Length equals Player.MaxPlayers and
            // DrawAll always draws that many tanks.
            InstancesVB = new Microsoft.Xna.Framework.Graphics.DynamicVertexBuffer(BlockData.LevelData.Device, Vertex.VertexDeclaration, Player.MaxPlayers, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
            Instances = new Vertex[InstancesVB.VertexCount];
            
            // Each slot stores its player index plus 0.5 in IndexAndTwoRotations.X.
            for (int p = 0; p < Instances.Length; p++)
                Instances[p] = new Vertex(p);
            
            // Reads the first mesh part's whole index and vertex buffers into memory.
            // CreateVBIforPart indexes these arrays using every other mesh's StartIndex and
            // VertexOffset, so this works only if every mesh part uses these same buffers. The
            // indices are 16-bit.
            var all_indices = new ushort[model.Meshes[0].MeshParts[0].IndexBuffer.IndexCount];
            model.Meshes[0].MeshParts[0].IndexBuffer.GetData(all_indices);

            var all_vertices = new VertexPositionNormal[model.Meshes[0].MeshParts[0].VertexBuffer.VertexCount];
            model.Meshes[0].MeshParts[0].VertexBuffer.GetData(all_vertices);
            
            #region new detailed model creation

            VertexModel[] new_vertices;
            ushort[] new_indices;

            // This function counts the number of polygon faces to allocate
            // the new vertex and index buffer. It's a very sparse allocation,
            // but it's OK.
            AllocateVBI(model, out new_vertices, out new_indices);

            // Running write position in new_vertices and new_indices; every builder call returns
            // the next free position.
            int index_offset = 0;

            // BoxBase keeps BASE_BOX's unscaled bounds here, while the Bound values are scaled.
            // BASE_BOX itself is never copied into the mesh.
            var baseBoxMesh = model.Meshes["BASE_BOX"];
            BoxBase = ((MaximinusDataTypes.BoundingBoxes)baseBoxMesh.Tag).BBoxTransformed;
            BoundLeft = BoxBase.Max.X * ScaleFromModel;
            BoundFront = BoxBase.Max.Z * ScaleFromModel;
            // With a BoundFront of 2, the tank-to-tank sphere radius becomes 5 and the
            // projectile-to-tank sphere radius becomes 3.2.
            Collision_TankTank_SphereRadius = BoundFront * 2.5f;
            Movement.Collision_ProjectileTank_Sphere.Radius = BoundFront * 1.6f;
            BoundUp = BoxBase.Max.Y * ScaleFromModel;
            // Equals 1 when BoundFront is 3.9174 and grows in proportion to the tank's size.
            ScaleIndependentFactor = BoundFront / 3.9174f;

            AdditionalAmbientShading = 1f;
            // The order matters. BASE_BOX bounds are read above and feed BoundFront,
            // ScaleIndependentFactor and the collision radii. CANNON must come before
            // CANNON_START, CANNON_END and CANNON_ROTULE, because it sets CannonStartHeight,
            // CannonStartInForward and CannonLength, which they use. FLAG_POLE must come before
            // FLAG for FlagInitialOffset. The tracks need BoundLeft, BoundFront and BoundUp.
            index_offset = CreateVBIforPart(model, "TURRET_SUPPORT", all_indices, all_vertices, new_indices, new_vertices, IndexTurretSupport, index_offset);

            // The base parts use the full ambient term.
            AdditionalAmbientShading = 1f;
            index_offset = CreateVBIforPart(model, "BASE_DARKER", all_indices, all_vertices, new_indices, new_vertices, IndexBaseDarker, index_offset);
            index_offset = CreateVBIforPart(model, "BASE", all_indices, all_vertices, new_indices, new_vertices, IndexBase, index_offset);
            index_offset = CreateVBIforPart(model, "BASE_NOCOLOR", all_indices, all_vertices, new_indices, new_vertices, IndexBaseNoColor, index_offset);
            
            // Passing IndexTurret also sets BoundTurretUp and rebuilds BoxBase from the TURRET
            // mesh.
            index_offset = CreateVBIforPart(model, "TURRET", all_indices, all_vertices, new_indices, new_vertices, IndexTurret, index_offset);
            
            index_offset = CreateVBIforPart(model, "TURRET_CONTROLS", all_indices, all_vertices, new_indices, new_vertices, IndexTurretControls, index_offset);
            index_offset = CreateVBIforPart(model, "TURRET_CONTROLS_NOCOLOR", all_indices, all_vertices, new_indices, new_vertices, IndexTurretControlsNoColor, index_offset);
            index_offset = CreateVBIforPart(model, "TURRET_CONTROLS_GLASS", all_indices, all_vertices, new_indices, new_vertices, IndexTurretControlsGlass, index_offset);
            
            // CANNON also uploads TankCannonLength and TankCannonInitialOffset to the effect.
            index_offset = CreateVBIforPart(model, "CANNON", all_indices, all_vertices, new_indices, new_vertices, IndexCannon, index_offset);
            index_offset = CreateVBIforPart(model, "CANNON_START", all_indices, all_vertices, new_indices, new_vertices, IndexCannonStart, index_offset);
            index_offset = CreateVBIforPart(model, "CANNON_END", all_indices, all_vertices, new_indices, new_vertices, IndexCannonEnd, index_offset);
            // CANNON_ROTULE is tagged IndexCannonStart, so it shares the cannon-start offset and
            // shading rules, with the ambient term scaled down to 30%.
            AdditionalAmbientShading = .3f;
            index_offset = CreateVBIforPart(model, "CANNON_ROTULE", all_indices, all_vertices, new_indices, new_vertices, IndexCannonStart, index_offset);
            
            // The flag pole and its two supports use half the ambient term; only the flag is reset
            // to full.
            AdditionalAmbientShading = .5f;
            index_offset = CreateVBIforPart(model, "FLAG_POLE", all_indices, all_vertices, new_indices, new_vertices, IndexFlagPole, index_offset);
            index_offset = CreateVBIforPart(model, "FLAG_SUPPORT_LEFT", all_indices, all_vertices, new_indices, new_vertices, IndexFlagSupportLeft, index_offset);
            index_offset = CreateVBIforPart(model, "FLAG_SUPPORT_RIGHT", all_indices, all_vertices, new_indices, new_vertices, IndexFlagSupportRight, index_offset);
            AdditionalAmbientShading = 1f;
            index_offset = CreateVBIforPart(model, "FLAG", all_indices, all_vertices, new_indices, new_vertices, IndexFlag, index_offset);
            AdditionalAmbientShading = .2f;
            // ANTENNA_SUPPORT is tagged IndexTurret, so it uses the turret's shading case and part
            // index. This call also overwrites BoundTurretUp with ANTENNA_SUPPORT's top and resets
            // BoxBase to the TURRET box.
            index_offset = CreateVBIforPart(model, "ANTENNA", all_indices, all_vertices, new_indices, new_vertices, IndexAntenna, index_offset);
            index_offset = CreateVBIforPart(model, "ANTENNA_SUPPORT", all_indices, all_vertices, new_indices, new_vertices, IndexTurret, index_offset);

            AdditionalAmbientShading = 1f;
            // The four wheels are copies of one mesh and come last among the model parts, at full
            // ambient.
            index_offset = AddWheels(model, all_indices, all_vertices, new_indices, new_vertices, index_offset);

            // Tracks fill the Tracks.VertexCount entries that AllocateVBI reserved at the end of
            // the arrays.
            index_offset = Tracks.CreateVBI(new_indices, new_vertices, index_offset);

            
            // Both buffers take the full allocated length, including slots that no part filled.
            // Those slots stay zero, so their triangles point three times at vertex 0 and draw
            // nothing. Every position must fit in 16 bits because the indices are ushort casts.
            TankPart.VB = new Microsoft.Xna.Framework.Graphics.VertexBuffer(LevelData.Device, VertexModel.VertexDeclaration, new_vertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
            TankPart.VB.SetData(new_vertices);

            TankPart.IB = new Microsoft.Xna.Framework.Graphics.IndexBuffer(LevelData.Device, Microsoft.Xna.Framework.Graphics.IndexElementSize.SixteenBits, new_indices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
            TankPart.IB.SetData(new_indices);
            #endregion

            // Actually use the VBs defined above, and the instancing VBI.

            VertexBufferBinding = Drawing3D_V2.CreateVertexBufferBinding(TankPart.VB, InstancesVB);

            // The model's own buffers are disposed once their data is copied, so the model cannot
            // be drawn directly afterwards.
            model.Meshes[0].MeshParts[0].VertexBuffer.Dispose();
            model.Meshes[0].MeshParts[0].IndexBuffer.Dispose();

            // These part indices must match the Index constants above and the slot count of 8.
            Draws.Effect.Parameters["MaxPlayers"].SetValue(Player.MaxPlayers);
            Draws.Effect.Parameters["TankIndexBase"].SetValue(IndexBase);
            Draws.Effect.Parameters["TankIndexBaseNoColor"].SetValue(IndexBaseNoColor);
            Draws.Effect.Parameters["TankIndexWheelFL"].SetValue(IndexWheelFL);
            Draws.Effect.Parameters["TankIndexWheelFR"].SetValue(IndexWheelFR);
            Draws.Effect.Parameters["TankIndexWheelRL"].SetValue(IndexWheelRL);
            Draws.Effect.Parameters["TankIndexWheelRR"].SetValue(IndexWheelRR);

            Draws.Effect.Parameters["TankIndexTurret"].SetValue(IndexTurret);
            Draws.Effect.Parameters["TankIndexCannon"].SetValue(IndexCannon);
            Draws.Effect.Parameters["TankIndexCannonEnd"].SetValue(IndexCannonEnd);
            Draws.Effect.Parameters["TankIndexFlag"].SetValue(IndexFlag);
            Draws.Effect.Parameters["TankIndexFlagPole"].SetValue(IndexFlagPole);
            Draws.Effect.Parameters["TankIndexAntenna"].SetValue(IndexAntenna);

            Draws.Effect.Parameters["TankIndexTurretControls"].SetValue(IndexTurretControls);
            Draws.Effect.Parameters["TankIndexTurretControlsNoColor"].SetValue(IndexTurretControlsNoColor);
            Draws.Effect.Parameters["TankIndexTurretControlsGlass"].SetValue(IndexTurretControlsGlass);
        }

        /// <summary>
        /// Sizes the output arrays by counting triangles in every mesh of the model, whether or not
        /// LoadContent builds it. BASE_BOX counts as zero, the wheel mesh counts four times for its
        /// four copies, and FLAG counts twice for its back side. With meshes of 100, 20 (wheel) and
        /// 10 (flag) triangles, length is 100 + 80 + 20 = 200, giving 600 + 1800 entries. Indices
        /// get the same length because every vertex has its own index.
        /// </summary>
        private static void AllocateVBI(Microsoft.Xna.Framework.Graphics.Model model, out VertexModel[] newVertices, out ushort[] newIndices)
        {
            var length = 0;

            // Count the number of comprised polygon faces
            foreach (var mesh in model.Meshes)
            {
                var count = mesh.MeshParts[0].PrimitiveCount;

                if (mesh.Name == "BASE_BOX")
                    count = 0;
                else if (mesh.Name == "WHEEL_FRONTLEFT")
                    count *= 4;
                else if (mesh.Name == "FLAG")
                    count *= 2; // border of flag displayed

                length += count;
            }

            newVertices = new VertexModel[(length * 3) + Tracks.VertexCount];
            newIndices = new ushort[newVertices.Length];
        }

        /// <summary>
        /// Position given to tanks not enabled in the session, together with a zero scale, in
        /// RegisterDraw.
        /// </summary>
        public static readonly Vector3 NotEnabledPos = Vector3.Up * 100000000f;

        /// <summary>
        /// Measures the wheel mesh center, uploads it, then copies the same WHEEL_FRONTLEFT mesh
        /// four times with the four wheel indices. Each copy is centered on the origin so the
        /// shader can place and turn each wheel. For example a box from (1,0,2) to (3,2,4) has
        /// center (2,1,3), which becomes (1,0.5,1.5) after scaling.
        /// </summary>
        private static int AddWheels(Microsoft.Xna.Framework.Graphics.Model model, ushort[] allIndices, VertexPositionNormal[] allVertices, ushort[] newIndices, VertexModel[] newVertices, int indexOffset)
        {
            const string wheel_model_name = "WHEEL_FRONTLEFT";

            var wheelBox = ((MaximinusDataTypes.BoundingBoxes)model.Meshes[wheel_model_name].Tag).BBoxTransformed;

            // Initial offset is used to translate the wheel by this amount.
            WheelInitialOffset = ( ( wheelBox.Min + wheelBox.Max ) / 2f ) * ScaleFromModel ;
            Draws.Effect.Parameters["TankWheelInitialOffset"].SetValue(WheelInitialOffset);

            var parts = new int[] { IndexWheelFL, IndexWheelFR, IndexWheelRL, IndexWheelRR };
            foreach (var part in parts)
                indexOffset = CreateVBIforPart(model, wheel_model_name, allIndices, allVertices, newIndices, newVertices, part, indexOffset);

            return indexOffset;
        }

        /// <summary>
        /// Copies one named mesh into the output arrays as a non-indexed triangle list starting at
        /// indexOffset and returns the next free position. It first works out a per-part
        /// translation (offsetPosition), updates shared statics and effect parameters for some
        /// parts, and sets BoxBase. It then writes three new vertices per triangle with a flat
        /// normal, the current AdditionalAmbientShading and the part index.
        /// </summary>
        static int CreateVBIforPart(Microsoft.Xna.Framework.Graphics.Model model, string meshName, ushort[] allIndices, VertexPositionNormal[] allVertices, ushort[] newIndices, VertexModel[] newVertices, int indexPart, int indexOffset)
        {
            var part = Maximinus.Drawing3D_V2.FindMesh_CheckOnlyOnePart(model, meshName);
            var mesh = model.Meshes[meshName];
            var transform = mesh.ParentBone.Transform;

            var offsetPosition = Vector3.Zero;

            var bbox = ((MaximinusDataTypes.BoundingBoxes)mesh.Tag).BBoxTransformed;

            // Cannon length is the cannon's Z extent plus half of CANNON_END's Z extent. For Z
            // from -6 to 0 and an end 1 deep, that is 3 + 0.25 = 3.25. The offset (0, -midY,
            // -maxZ) scaled moves the cannon's rear end at mid height to the origin.
            if (indexPart == IndexCannon)
            {
                CannonLength = (bbox.Max.Z - bbox.Min.Z) * ScaleFromModel;

                var bboxEnd = ((MaximinusDataTypes.BoundingBoxes)model.Meshes["CANNON_END"].Tag).BBoxTransformed;

                CannonLength += ((bboxEnd.Max.Z - bboxEnd.Min.Z) / 2) * ScaleFromModel;

                CannonStartInForward = -bbox.Max.Z * ScaleFromModel;
                CannonStartHeight = ((bbox.Min.Y + bbox.Max.Y) / 2) * ScaleFromModel;

                offsetPosition = (Vector3.Down * CannonStartHeight) + (Vector3.Backward * CannonStartInForward);

                Draws.Effect.Parameters["TankCannonLength"].SetValue(CannonLength);
                Draws.Effect.Parameters["TankCannonInitialOffset"].SetValue(offsetPosition);
            }
            else if (indexPart == IndexCannonEnd)
            {
                // The cannon end gets the same pivot shift plus CannonLength along +Z.
                offsetPosition = (Vector3.Down * CannonStartHeight) + (Vector3.Backward * CannonStartInForward) + (Vector3.Backward * CannonLength);
            }
            else if (indexPart == IndexCannonStart)
            {
                // CANNON_START and CANNON_ROTULE use exactly the cannon's offset, so all three
                // share one pivot.
                offsetPosition = (Vector3.Down * CannonStartHeight) + (Vector3.Backward * CannonStartInForward);
            }
            else if (indexPart == IndexWheelFL || indexPart == IndexWheelFR || indexPart == IndexWheelRL || indexPart == IndexWheelRR)
            {
                // The offset recenters each wheel copy on the origin.
                offsetPosition = -WheelInitialOffset;
            }

            else if (indexPart == IndexFlagPole)
            {
                // For a pole whose Y runs from 2 to 6 unscaled, FlagMinHeight is 1, the length is
                // 2 and the offset's Y is -1. The pole's X and Z center and its bottom end up at
                // the origin.
                FlagMinHeight = (bbox.Min.Y * ScaleFromModel);
                var max = (bbox.Max.Y * ScaleFromModel);
                FlagPoleLength = max - FlagMinHeight;

                FlagInitialOffset = (-(bbox.Max + bbox.Min) / 2f) * ScaleFromModel;
                FlagInitialOffset.Y = -FlagMinHeight;

                Draws.Effect.Parameters["TankPoleInitialOffset"].SetValue(FlagInitialOffset);
                Draws.Effect.Parameters["TankPoleLength"].SetValue(FlagPoleLength);

                offsetPosition = FlagInitialOffset;
            }
            else if (indexPart == IndexFlag)
            {
                // The flag uses the pole's offset so it stays in place relative to the pole.
                offsetPosition = FlagInitialOffset;
            }

            else if (indexPart == IndexAntenna)
            {
                // The antenna is centered in X and Z only; its height is left unchanged.
                offsetPosition = -((bbox.Max + bbox.Min) / 2) * ScaleFromModel;
                offsetPosition.Y = 0;

                Draws.Effect.Parameters["TankAntennaInitialOffset"].SetValue(offsetPosition);
            }

            else if (indexPart == IndexTurretControlsNoColor)
            {
                // Only stores a transform: scale 3, a small Y rotation, then a move to the box's X
                // center, its bottom and 60% of the way along Z. For Z from 0 to 10 that is 6, or
                // 3 after scaling. The part's own vertices are not moved.
                AvatarInitialTransform = Matrix.CreateScale(3) * Matrix.CreateRotationY(MathHelper.PiOver4 / 4f) * 
                Matrix.CreateTranslation(new Vector3(((bbox.Min.X + bbox.Max.X) / 2) * ScaleFromModel, ((bbox.Min.Y - 0) * ScaleFromModel), MathHelper.Lerp(bbox.Min.Z, bbox.Max.Z, .6f) * ScaleFromModel));

            }
            else if (indexPart == IndexTurret)
            {
                BoundTurretUp = bbox.Max.Y * ScaleFromModel;
            }
            
            // Only the flag gets a second, reversed copy so it shows from both sides.
            var compute_from_bounding_box_instead = indexPart == IndexFlag;
            
            #region wooden box without any adaptation

            // These parts take their own scaled box as the reference for PositionInBoundingBox.
            if (indexPart == IndexFlagSupportLeft
                || indexPart == IndexFlagSupportRight || indexPart == IndexTurretControlsNoColor
                || indexPart == IndexTurretControls || indexPart == IndexTurretSupport
                || indexPart == IndexAntenna || indexPart == IndexBase 
                || indexPart == IndexBaseDarker || indexPart == IndexBaseNoColor
                || indexPart == IndexCannonStart || indexPart == IndexCannon
                || indexPart == IndexCannonEnd || indexPart == IndexFlag)
            {
                BoxBase = new BoundingBox( bbox.Min * ScaleFromModel, bbox.Max * ScaleFromModel );
            }

            else
            {
                // Any call tagged IndexTurret uses the TURRET mesh's box, whichever mesh is being
                // built.
                if (indexPart == IndexTurret)
                {
                    BoxBase = ((MaximinusDataTypes.BoundingBoxes)model.Meshes["TURRET"].Tag).BBoxTransformed;
                    BoxBase = new BoundingBox(BoxBase.Min * ScaleFromModel, BoxBase.Max * ScaleFromModel);
                }
            }
            
            #endregion

            // The box moves with the vertices, so box-relative positions are measured in the same
            // shifted space.
            BoxBase.Max += offsetPosition;
            BoxBase.Min += offsetPosition;

            // Add the mesh parts
            for (int meshPart = 0; meshPart <= (compute_from_bounding_box_instead ? 1 : 0); meshPart++)
            {
                if (meshPart == 1)
                    indexOffset += part.PrimitiveCount * 3;

                for (int index = 0; index < part.PrimitiveCount; index++)
                {
                    var triangleStart = index * 3;

                    // Each vertex's index is its own position. The second pass swaps the last two
                    // indices so the copy has reversed winding and survives counter-clockwise
                    // culling from the other side.
                    newIndices[indexOffset + triangleStart + 0] = (ushort)(indexOffset + triangleStart + 0);
                    newIndices[indexOffset + triangleStart + 1] = (ushort)(indexOffset + triangleStart + (meshPart == 1 ? 2 : 1));
                    newIndices[indexOffset + triangleStart + 2] = (ushort)(indexOffset + triangleStart + (meshPart == 1 ? 1 : 2));

                    // Source indices are relative to the part's vertex range, hence adding
                    // VertexOffset. Positions go through the parent bone transform before scaling.
                    var indexHere = part.StartIndex + triangleStart;

                    var position0 = Vector3.Transform(allVertices[allIndices[indexHere + 0] + part.VertexOffset].Position, transform) * ScaleFromModel;
                    var position1 = Vector3.Transform(allVertices[allIndices[indexHere + 1] + part.VertexOffset].Position, transform) * ScaleFromModel;
                    var position2 = Vector3.Transform(allVertices[allIndices[indexHere + 2] + part.VertexOffset].Position, transform) * ScaleFromModel;
                    // The flat normal comes from the plane through the vertices taken in order 0,
                    // 2, 1, with X and Z then negated; the flag's second pass flips it entirely.
                    var normal = new Plane(position0, position2, position1).Normal;
                    normal *= new Vector3(-1, 1, -1);
                    if (meshPart == 1)
                        normal *= -1;

                    // The offset is added after the normal is taken, and a translation does not
                    // change the normal.
                    newVertices[indexOffset + triangleStart + 0] = new VertexModel(position0 + offsetPosition, normal, BoxBase, indexPart, AdditionalAmbientShading);
                    newVertices[indexOffset + triangleStart + 1] = new VertexModel(position1 + offsetPosition, normal, BoxBase, indexPart, AdditionalAmbientShading);
                    newVertices[indexOffset + triangleStart + 2] = new VertexModel(position2 + offsetPosition, normal, BoxBase, indexPart, AdditionalAmbientShading);
                }
            }

            return indexOffset + part.PrimitiveCount * 3;
        }

        /// <summary>
        /// Draws a red 36-vertex cube with the AimingRay technique at the center of the block that
        /// contains pos, by adding half a unit to the block index.
        /// </summary>
        private static void DrawDebugBlock(Vector3 pos)
        {
            BlockData.LevelData.Device.SetVertexBuffer(BlockModel.VertexBuffer);
            BlockData.LevelData.Device.Indices = BlockModel.IndexBuffer;

            Draws.Effect.CurrentTechnique = Draws.Effect.Techniques["AimingRay"];

            pos = LevelData.BlockIndexFromFloatPosition(pos).ToVector3 + Vector3.One * 0.5f;

            Draws.Effect.Parameters["World"].SetValue(Matrix.CreateTranslation(pos));
            Draws.Effect.Parameters["AimingRayColor"].SetValue(Color.Red.ToVector3());
            Draws.Effect.CurrentTechnique.Passes[0].Apply();
            MaximinusGame.Draw2D.Device.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, 6 * 6, 0, 6 * 2);
        }

        readonly Player player;

        /// <summary>
        /// Only stores the player; all GPU setup lives in the static LoadContent.
        /// </summary>
        public Tank(Player player)
        {
            this.player = player;
        }

        /// <summary>
        /// Writes this player's slot in Instances from its displayed movement state; the slot is
        /// chosen by player.Index. A disabled player is moved to NotEnabledPos with zero scale. The
        /// turret and cannon angles are stored negated.
        /// </summary>
        private void RegisterDraw(bool enabledInThisSession)
        {
            Instances[player.Index].Position = (enabledInThisSession) ? player.Movement.StateDisplay.position : NotEnabledPos;
            
            Instances[player.Index].Scale = Vector3.One * ((enabledInThisSession) ? player.Scale : 0);

            Instances[player.Index].IndexAndTwoRotations.Y = -player.Movement.StateDisplay.rotationTurret;
            Instances[player.Index].IndexAndTwoRotations.Z = -player.Movement.StateDisplay.rotationCannon;

            // X carries the cannon scale and Y the flag pole scale; Z stays as set in the Vertex
            // constructor.
            Instances[player.Index].Scales_Cannon_FlagPole = (Vector3.UnitX * player.Movement.CannonScale) + (Vector3.UnitY * player.Movement.FlagPoleScale);

            Instances[player.Index].Tracks = player.Movement.StateDisplay.TracksRatios;

            // Velocity moves 10% toward the current value each call. From 0 with a steady velocity
            // of 10 it reads 1, then 1.9. Acceleration is first brought into the turret's frame
            // with the inverted orientation, then blended 50%.
            Instances[player.Index].Velocity = Vector3.Lerp(Instances[player.Index].Velocity, player.Movement.StateDisplay.velocity, 0.1f);
            Instances[player.Index].Acceleration = Vector3.Lerp(Instances[player.Index].Acceleration, Vector3.Transform(player.Movement.Acceleration, Matrix.Invert(player.Movement.StateDisplay.Orientation(IndexTurret))), 0.5f);

            // Only the 3x3 rotation part of the base orientation is sent, one row per vector;
            // translation comes from Position.
            var rot_mat = player.Movement.StateDisplay.Orientation(IndexBase);
            Instances[player.Index].RotMat0 = new Vector3(rot_mat.M11, rot_mat.M12, rot_mat.M13);
            Instances[player.Index].RotMat1 = new Vector3(rot_mat.M21, rot_mat.M22, rot_mat.M23);
            Instances[player.Index].RotMat2 = new Vector3(rot_mat.M31, rot_mat.M32, rot_mat.M33);

            // A dead, enabled tank sends its death turret direction in XYZ and its death time in
            // W. Otherwise only W is set to -1, leaving XYZ as they were.
            if (player.Movement.Dead && enabledInThisSession)
            {
                Instances[player.Index].DeathInfo = new Vector4(player.Movement.DeathTurretDirection, (float)player.Movement.DeathTime);
            }
            else
            {
                Instances[player.Index].DeathInfo.W = -1f;
            }
        }

        /// <summary>
        /// Renders every tank each frame with one instanced draw. It needs LoadContent done and
        /// reads player.NetPlayer.Enabled for every player, so each player must have a NetPlayer by
        /// then. All MaxPlayers slots are drawn; hidden ones only have zero scale.
        /// </summary>
        public static void DrawAll()
        {
            // Initial game loading done ?
            if (!LevelData.ReadyForDisplay)
                return;

            MaximinusGame.Debug_TimeRuler_BeginMark("D TANKS", Color.White);

            // Culling is set here because the flag's reversed second copy relies on
            // counter-clockwise culling.
            LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;

            // Setup state        
            Draws.Effect.CurrentTechnique = technique;
            Draws.Effect.CurrentTechnique.Passes[0].Apply();

            
            // and draw all tanks from here
            foreach (var player in Player.Instances)
                player.Tank.RegisterDraw(player.NetPlayer.Enabled);


            // Setup buffers
            InstancesVB.SetData(Instances, 0, Instances.Length, Microsoft.Xna.Framework.Graphics.SetDataOptions.Discard);

            LevelData.Device.Indices = TankPart.IB;
            LevelData.Device.SetVertexBuffers(VertexBufferBinding);
            // The primitive count covers every allocated triangle, including the unused zero ones,
            // and the instance count is one per player slot.
            LevelData.Device.DrawInstancedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, TankPart.VB.VertexCount, 0, TankPart.IB.IndexCount / 3, Instances.Length);
            // Unbinds the pair of buffers so later draws that set a single buffer start clean.
            LevelData.Device.SetVertexBuffer(null);

            MaximinusGame.Debug_TimeRuler_EndMark("D TANKS");
        }



        /// <summary>
        /// Generates the track geometry: two tracks of 15 links. Each link is a small box of six
        /// quads plus four flattened quads joining it to the next link, so 10 quads of 6 vertices
        /// give 60 per link. 2 × 15 × 60 = 1800, the VertexCount reserved by AllocateVBI.
        /// </summary>
        public class Tracks
        {
            // Track parts generator and model build
            public const int PartPerTrack = 15;
            public const int VertexPerPart = 60;
            /// <summary>
            /// Must equal 2 tracks × PartPerTrack × VertexPerPart, because AllocateVBI reserves
            /// exactly this many entries.
            /// </summary>
            public const int VertexCount = 30 * VertexPerPart;
            static float OffsetMoreDepth;
            /// <summary>
            /// Outer X edge of the tracks: the lateral offset plus half a link's width.
            /// </summary>
            public static float EndTracksInX;

            #region Build VBI
            /// <summary>
            /// Builds the link faces and uploads the track offsets, the control points and the
            /// rotations to the effect. It writes all links starting at indexOffset and returns the
            /// next free position. Links are built around the origin; the shader places them using
            /// the negative part index each vertex carries.
            /// </summary>
            public static int CreateVBI(ushort[] newIndices, VertexModel[] newVertices, int indexOffset)
            {

                // The top square at y = +1; the six transforms turn it into the six faces of a
                // box. Face f is later paired with VertexData.normalsV3[f], so the order of the
                // transforms must match that table.
                Vector3[] FrontFace = new Vector3[4]
                {
                    new Vector3(0.5f, +1, -0.5f),
                    new Vector3(0.5f, +1, +0.5f),
                    new Vector3(-0.5f, +1, +0.5f),
                    new Vector3(-0.5f, +1, -0.5f)
                };

                var transformations = new Matrix[]
                {
                    Matrix.Identity,
                    MyMath.MatrixRotationAxisCenter(Vector3.Up * .5f, Vector3.UnitX, MathHelper.Pi),
                    
                    MyMath.MatrixRotationAxisCenter(Vector3.Up * .5f, Vector3.Backward, MathHelper.Pi/2),
                    MyMath.MatrixRotationAxisCenter(Vector3.Up * .5f, Vector3.Forward, MathHelper.Pi/2),

                    MyMath.MatrixRotationAxisCenter(Vector3.Up * .5f, Vector3.Right, MathHelper.Pi / 2),
                    MyMath.MatrixRotationAxisCenter(Vector3.Up * .5f, Vector3.Left, MathHelper.Pi / 2)
                };

                // A link is 0.4 × BoundLeft wide in X and 0.25 × BoundLeft in Y and Z; a BoundLeft
                // of 4 gives (1.6, 1, 1).
                var scaleFaces = Vector3.UnitZ * BlockBase.Tank.BoundLeft * .25f + Vector3.UnitY * BlockBase.Tank.BoundLeft * .25f + Vector3.UnitX * BlockBase.Tank.BoundLeft * 0.4f;

                var faces = new Vector3[6][];

                for (int f = 0; f < 6; f++)
                {
                    faces[f] = new Vector3[FrontFace.Length];
                    for (int i = 0; i < FrontFace.Length; i++)
                    {
                        faces[f][i] = Vector3.Transform(FrontFace[i], transformations[f]) * scaleFaces;
                        // With the 0.000 factor this always comes out as zero, so the depth terms
                        // here and in AddNonProtrudingFace have no effect.
                        OffsetMoreDepth = scaleFaces.Y * 0.000f / 6f;
                        if (faces[f][i].Y > 0) faces[f][i].Y += OffsetMoreDepth;
                        // Each face is scaled and then lowered by half the link height.
                        faces[f][i] += Vector3.Down * (scaleFaces.Y / 2 + OffsetMoreDepth);
                    }
                }

                // The tracks sit at 85.5% of BoundLeft sideways; a BoundLeft of 4 gives 3.42, and
                // EndTracksInX becomes 3.42 + 0.8 = 4.22.
                var left = BlockBase.Tank.BoundLeft * 0.855f;
                var front = BlockBase.Tank.BoundFront;
                var up = BlockBase.Tank.BoundUp;

                EndTracksInX = left + (scaleFaces.X / 2);

                Draws.Effect.Parameters["TankTrackOffsetLateral"].SetValue(left);
                Draws.Effect.Parameters["TankTrackOffsetForward"].SetValue(front);
                Draws.Effect.Parameters["TankTrackOffsetUp"].SetValue(up);

                
                // Setup track parts
                float offset = 1.02f;

                // Control points in the (forward, up) plane, widened by the 1.02 factor. ul and ur
                // sit at ±front at tank height, ll and cr at ±1.04 front at link height, and cc at
                // half link height minus 0.02, because 1.02 % 1 is 0.02. The array holds nine
                // points, with cr and ul repeated at the end.
                var v_up = (Vector2.UnitY * scaleFaces.Y / 1f);
                var v_fw = (Vector2.UnitX * front);
                Vector2 v_up_offsetted = (Vector2.UnitY * up) * offset;
                Vector2 ul = (v_fw + Vector2.UnitY * up) * offset;
                Vector2 lc = Vector2.Zero + v_up_offsetted;
                Vector2 ur = ((-v_fw) + Vector2.UnitY * up) * offset;
                Vector2 ll = v_up - ((v_fw) * (offset + .02f));
                Vector2 cc = (v_up / 2) + Vector2.Zero - Vector2.UnitY * (offset % 1f);
                Vector2 cr = v_up + (v_fw * (offset + .02f));

                var controlPointsTrackPartPos = new Vector2[]
                {
                    cr, ul, lc, ur, ll, cc, cr, ul, ur
                };
                Draws.Effect.Parameters["ControlPoints_TrackPartPos"].SetValue(controlPointsTrackPartPos);

                // Nine rotation values, rising from -(π - 0.3926991) to 2π, uploaded next to the
                // nine control points.
                float rotLimited = -(MathHelper.Pi - .3926991f);
                float rotBegin = -.3926991f;
                float rotCenter = 0;
                float rotEnd = .3926991f;
                float rotLimitedEnd = (MathHelper.Pi - .3926991f);

                float rotReturned = MathHelper.Pi;

                float rotLimitedReturned = MathHelper.Pi + .3926991f;

                float rotBeginReturned = MathHelper.TwoPi - .3926991f;

                float rotEndReturned = MathHelper.TwoPi;

                Draws.Effect.Parameters["ControlPoints_TrackPartRot"].SetValue(new float[]
                {
                    rotLimited, rotBegin, rotCenter, rotEnd, rotLimitedEnd, rotReturned, rotLimitedReturned, rotBeginReturned, rotEndReturned
                });
                
                // part_index is negative. Its truncated integer part is -1 for track 0 and -2 for
                // track 1, and its fraction places the link along the track. Link 0 of track 0
                // gets -1.0333 and link 14 of track 1 gets -2.9667.
                for (int p = 0; p <= 1; p++)
                    for (int i = 0; i < PartPerTrack; i++)
                    {
                        // At this level, use a float (specific instance from the tank) not integer (general)
                        float part_index = -1 - p - (i + 0.5f) / PartPerTrack;

                        for (int meshpart = 0; meshpart < 6; meshpart++)
                        {
                            var face = faces[meshpart];
                            // The link gets an empty bounding box, and its negative part index
                            // matches no case in ComputeAmbientShading, so the ambient term is 1.
                            var normal = BlockData.VertexData.normalsV3[meshpart];
                            {
                                // Two triangles per face, in the order 0,1,2 and 2,3,0.
                                newVertices[indexOffset + 0] = new VertexModel(face[0 + 0], normal, new BoundingBox(), part_index);
                                newVertices[indexOffset + 1] = new VertexModel(face[0 + 1], normal, new BoundingBox(), part_index);
                                newVertices[indexOffset + 2] = new VertexModel(face[0 + 2], normal, new BoundingBox(), part_index);

                                newVertices[indexOffset + 3] = new VertexModel(face[0 + 2], normal, new BoundingBox(), part_index);
                                newVertices[indexOffset + 4] = new VertexModel(face[0 + 3], normal, new BoundingBox(), part_index);
                                newVertices[indexOffset + 5] = new VertexModel(face[0 + 0], normal, new BoundingBox(), part_index);

                                newIndices[indexOffset + 0] = (ushort)(indexOffset + 0);
                                newIndices[indexOffset + 1] = (ushort)(indexOffset + 1);
                                newIndices[indexOffset + 2] = (ushort)(indexOffset + 2);

                                newIndices[indexOffset + 3] = (ushort)(indexOffset + 3);
                                newIndices[indexOffset + 4] = (ushort)(indexOffset + 4);
                                newIndices[indexOffset + 5] = (ushort)(indexOffset + 5);

                                indexOffset += 6;
                            }
                        }

                        // Add the border between one part and the next part
                        var nextPartIndex = (part_index - 1 / (float)PartPerTrack);
                        if ((int)part_index != (int)nextPartIndex)
                            nextPartIndex++;

                        // The four joining quads use normal codes 2, 3, 1 and 0, which select the
                        // matching faces and normals.
                        indexOffset = AddNonProtrudingFace((BlockData.Block.Vertex.NormalType)2, p, faces, part_index, nextPartIndex, newIndices, newVertices, indexOffset, new BoundingBox());
                        indexOffset = AddNonProtrudingFace((BlockData.Block.Vertex.NormalType)3, p, faces, part_index, nextPartIndex, newIndices, newVertices, indexOffset, new BoundingBox());
                        indexOffset = AddNonProtrudingFace((BlockData.Block.Vertex.NormalType)1, p, faces, part_index, nextPartIndex, newIndices, newVertices, indexOffset, new BoundingBox());
                        indexOffset = AddNonProtrudingFace((BlockData.Block.Vertex.NormalType)0, p, faces, part_index, nextPartIndex, newIndices, newVertices, indexOffset, new BoundingBox());
                    }

                return indexOffset;
            }

            /// <summary>
            /// Flattens one box face into a thin joining quad and writes it at startOffset,
            /// returning startOffset + 6. Top corners drop to y 0, the rest sink by
            /// OffsetMoreDepth, and Z shrinks to ±0.0001 with its sign kept. Corners on the +Z side
            /// get nextPartIndex, so the quad spans from this link to the next.
            /// </summary>
            private static int AddNonProtrudingFace(BlockData.Block.Vertex.NormalType normalCode, int side, Vector3[][] faces, float partIndex, float nextPartIndex, ushort[] newIndices, VertexModel[] newVertices, int startOffset, BoundingBox box)
            {
                // Pick the face matching the normal code
                int index = (int)normalCode;
                // faces = [meshPart][vertexIndex] -> position

                var facePreset = new Vector3[] { faces[index][0], faces[index][1], faces[index][2], faces[index][3] };
                // Align
                for (int i = 0; i < 4; i++)
                {
                    if (facePreset[i].Y > 0)
                        facePreset[i].Y = 0;
                    else
                        facePreset[i].Y -= OffsetMoreDepth;

                    facePreset[i].Z = .0001f * Math.Sign(facePreset[i].Z);
                }
                var normal = BlockData.VertexData.normalsV3[index];

                // The triangle order 1,0,2 and 3,2,0 is the reverse of the link faces' 0,1,2 and
                // 2,3,0.
                newVertices[startOffset + 0] = new VertexModel(facePreset[1], normal, box, (facePreset[1].Z > 0) ? nextPartIndex : partIndex);
                newVertices[startOffset + 1] = new VertexModel(facePreset[0], normal, box, (facePreset[0].Z > 0) ? nextPartIndex : partIndex);
                newVertices[startOffset + 2] = new VertexModel(facePreset[2], normal, box, (facePreset[2].Z > 0) ? nextPartIndex : partIndex);

                newVertices[startOffset + 3] = new VertexModel(facePreset[3], normal, box, (facePreset[3].Z > 0) ? nextPartIndex : partIndex);
                newVertices[startOffset + 4] = new VertexModel(facePreset[2], normal, box, (facePreset[2].Z > 0) ? nextPartIndex : partIndex);
                newVertices[startOffset + 5] = new VertexModel(facePreset[0], normal, box, (facePreset[0].Z > 0) ? nextPartIndex : partIndex);

                newIndices[startOffset + 0] = (ushort)(startOffset + 0);
                newIndices[startOffset + 1] = (ushort)(startOffset + 1);
                newIndices[startOffset + 2] = (ushort)(startOffset + 2);

                newIndices[startOffset + 3] = (ushort)(startOffset + 3);
                newIndices[startOffset + 4] = (ushort)(startOffset + 4);
                newIndices[startOffset + 5] = (ushort)(startOffset + 5);

                return startOffset + 6;
            }
            #endregion
        }
        #region Vertex Format
        /// <summary>
        /// Static mesh vertex of 11 floats: position, normal, ambient, box-relative position and
        /// part index at byte offsets 0, 12, 24, 28 and 40. The field order must match the
        /// declaration below, because the struct is uploaded as raw memory.
        /// </summary>
        public struct VertexModel : Microsoft.Xna.Framework.Graphics.IVertexType
        {
            public Vector3 PositionMesh;
            public Vector3 Normal;
            public float AmbientShading;
            public Vector3 PositionInBoundingBox;
            public readonly float PartIndex;

            public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration VertexDeclaration = new Microsoft.Xna.Framework.Graphics.VertexDeclaration(new[]{
                new Microsoft.Xna.Framework.Graphics.VertexElement(0, Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Position, 0),
                new Microsoft.Xna.Framework.Graphics.VertexElement(sizeof(float) * 3, Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Normal, 0),
                new Microsoft.Xna.Framework.Graphics.VertexElement(sizeof(float) * 6, Microsoft.Xna.Framework.Graphics.VertexElementFormat.Single, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Normal, 1),
                new Microsoft.Xna.Framework.Graphics.VertexElement(sizeof(float) * 7, Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Normal, 2),
                new Microsoft.Xna.Framework.Graphics.VertexElement(10 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Single, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Normal, 3)
            });

            /// <summary>
            /// Shorthand with an ambient multiplier of 1, used by the track links.
            /// </summary>
            public VertexModel(Vector3 position, Vector3 normal, BoundingBox box, float partIndex)
                : this(position, normal, box, partIndex, 1f)
            { }

            public VertexModel(Vector3 position, Vector3 normal, BoundingBox box, float partIndex, float additionalAmbientShading)
            {
                PositionMesh = position;
                Normal = normal;

                // Used for horizontal bounding ray tracing 
                PositionInBoundingBox = new Vector3((PositionMesh.X - box.Min.X) / (box.Max.X - box.Min.X), (PositionMesh.Y - box.Min.Y) / (box.Max.Y - box.Min.Y), (PositionMesh.Z - box.Min.Z) / (box.Max.Z - box.Min.Z));

                // 0.0 => no ambient lightning, up to 1.0 strong ambient lightning
                AmbientShading = ComputeAmbientShading((int)partIndex, position, normal, PositionInBoundingBox) * additionalAmbientShading;

                // The flag supports and the turret support are shaded with their own index but
                // stored as IndexTurret, so the effect treats them as turret geometry.
                PartIndex = (partIndex == IndexFlagSupportLeft || partIndex == IndexFlagSupportRight || partIndex == IndexTurretSupport) ? IndexTurret : partIndex;
            }

            Microsoft.Xna.Framework.Graphics.VertexDeclaration Microsoft.Xna.Framework.Graphics.IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            /// <summary>
            /// Returns a baked ambient factor, mostly from 0 to 1, chosen by part and by the
            /// vertex's normal and box-relative position. Parts without a case (wheels, flag, flag
            /// pole, antenna, tracks) get 1.
            /// </summary>
            static float ComputeAmbientShading(int partIndex, Vector3 position, Vector3 normal, Vector3 positionInBoundingBox)
            {
                // Case labels are the Index constants. The IndexCannon case tests IndexCannonEnd,
                // which can never match there.
                switch (partIndex)
                {
                    case IndexBase: // BASE
                        // Side faces, whose normal is nearly ±X, ramp from 0 to 0.5 with height; a
                        // relative height of 0.6 gives 0.3.
                        if (Math.Abs(normal.X) >= .99f)
                        {
                            // Support, from 0 to .5 for y from 0 to 1 i.e. to the h of bounding box
                            return MathHelper.Lerp(0f, .5f, positionInBoundingBox.Y);
                        }
                        // The lowest fifth of the base box gets 0.2.
                        if (positionInBoundingBox.Y < .2f)
                        {
                            // Support bumper
                            return .2f;
                        }
                        else if (normal.Y > .9f)
                        {
                            // support to support, from 0 in the center to .3 on the sides
                            var rel = new Vector2(.5f, .5f) - new Vector2(positionInBoundingBox.X, positionInBoundingBox.Z);
                            rel.X *= .3f; // reduce the gradient x direction

                            var dist = rel.Length();
                            dist = Utils.clampRatio(dist / .4f);
                            dist = (float)Math.Pow(dist, 2);
                            return MathHelper.Lerp(.3f, 1f, dist);
                        }
                        return 1f;

                    // The middle 80% in X gets 0.1, the remaining bottom edge 0 and the rest 0.4.
                    case IndexBaseNoColor: // BASE BODY
                        if (Math.Abs(0.5f - positionInBoundingBox.X) < .4f)
                            return .1f; // under the carity for the base main chasis
                        else if (positionInBoundingBox.Y < .001f)
                            return 0f; // no ambient at the base for track wheels
                        else return .4f;

                    // Downward faces get 0.7; the middle 80% in Z below 90% height gets 0; then
                    // height bands give 0.4, 0.7 and 1.
                    case IndexTurret: // TURRET
                        if (normal.Y < -.9f)
                            return .7f;
                        else if (Math.Abs(0.5f - positionInBoundingBox.Z) < .4f && positionInBoundingBox.Y < .9f)
                            return 0f;
                        else if (positionInBoundingBox.Y < .1f)
                            return .4f;
                        else if (positionInBoundingBox.Y < .25581396f)
                            return .7f;
                        else return 1f;

                    // Faces in the lowest tenth of the box get 0.5, all others 1.
                    case IndexCannon: // CANNON MAIN PART
                        if (partIndex == IndexCannonEnd && positionInBoundingBox.Z > .01f && positionInBoundingBox.Z < .99f)
                            // For the rotationg cannon end part, this prevent it full dark because its
                            // position is compute relative to its rotation axis and not relative to itself
                            return 0f;
                        else if (positionInBoundingBox.Y < .1f)
                            return .5f; // nose down
                        return 1f;

                    case IndexCannonStart: // CANNON_START
                    case IndexCannonEnd: // CANNON_END
                        // Only CANNON_END vertices strictly between 1% and 99% of its depth get 0;
                        // the lowest tenth of either part gets 0.5.
                        if (partIndex == IndexCannonEnd && positionInBoundingBox.Z > .01f && positionInBoundingBox.Z < .99f)
                            return 0f;
                        else if (positionInBoundingBox.Y < .1f)
                            return .5f;
                        return 1f;

                    case IndexFlagSupportLeft: // FLAG SUCPPORT LEFT
                    case IndexFlagSupportRight:
                        { // FLAG SUCPPORT RIGHT
                            // The left support mirrors X, so both supports brighten toward their
                            // outer side and toward +Z, from 0.3 up to 1.
                            var positionInterpolation = (partIndex == IndexFlagSupportLeft) ? 1 - positionInBoundingBox.X : positionInBoundingBox.X;

                            return MathHelper.Lerp(.3f, 1f, Math.Min(1f, positionInterpolation + positionInBoundingBox.Z));
                        }
                    case IndexBaseDarker: // BASE DARKER
                        // Brightens from 0.4 to 0.9 along Z.
                        return MathHelper.Lerp(.4f, .9f, Math.Min(1f, positionInBoundingBox.Z));

                    case IndexTurretControls: // TURRET CONTROLS
                        {
                            // Faces pointing along +Z ramp from 0.2 to 0.5 with height; all others
                            // from 0.1 to 1.
                            if (normal.Z > .99f)
                                return MathHelper.Lerp(.2f, .5f, positionInBoundingBox.Y);

                            return MathHelper.Lerp(.1f, 1f, positionInBoundingBox.Y);
                        }
                    case IndexTurretControlsNoColor: // TURRET CONTROLS NOCOLOR
                        // Faces pointing along -Z stay at 0.2; the others ramp from 0.2 to 1 with
                        // height.
                        if (normal.Z < -.99f)
                            return .2f;

                        return MathHelper.Lerp(.2f, 1f, positionInBoundingBox.Y);
                    case IndexTurretSupport: // TURRET SUPPORT
                        // Only the bottom 1% gets 0.3; the rest stays at 0.1.
                        if (positionInBoundingBox.Y < .01f)
                            return .3f;
                        else return .1f;
                }

                return 1f;
            }
        }

        /// <summary>
        /// Per-instance data of 33 floats, one per player, written by RegisterDraw. It uses
        /// Position usage indices 1 to 4 and BlendWeight 1 to 7 so it does not clash with
        /// VertexModel's Position0 and Normal0 to Normal3 in the same binding. The field order must
        /// match the byte offsets in the declaration.
        /// </summary>
        struct Vertex : Microsoft.Xna.Framework.Graphics.IVertexType
        {
            public Vector3 Position;
            public Vector3 RotMat0;
            public Vector3 RotMat1;
            public Vector3 RotMat2;
            public Vector3 Scale;
            public Vector3 IndexAndTwoRotations;
            public Vector3 Scales_Cannon_FlagPole;
            public Vector2 Tracks;
            public Vector3 Acceleration;

            public Vector3 Velocity;
            public Vector4 DeathInfo;

            public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration VertexDeclaration = new Microsoft.Xna.Framework.Graphics.VertexDeclaration(new[] {
                new Microsoft.Xna.Framework.Graphics.VertexElement(0 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Position, 1),
                new Microsoft.Xna.Framework.Graphics.VertexElement(3 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Position, 2),
                new Microsoft.Xna.Framework.Graphics.VertexElement(6 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Position, 3),
                new Microsoft.Xna.Framework.Graphics.VertexElement(9 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Position, 4),
                new Microsoft.Xna.Framework.Graphics.VertexElement(12 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 1),
                new Microsoft.Xna.Framework.Graphics.VertexElement(15 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 2),
                new Microsoft.Xna.Framework.Graphics.VertexElement(18 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 3),

                // Track ratios
                new Microsoft.Xna.Framework.Graphics.VertexElement(21 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector2, Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 4),

                new Microsoft.Xna.Framework.Graphics.VertexElement(23 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 5),
                new Microsoft.Xna.Framework.Graphics.VertexElement(26 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 6),
                new Microsoft.Xna.Framework.Graphics.VertexElement(29 * sizeof(float), Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector4, Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 7)
            });

            Microsoft.Xna.Framework.Graphics.VertexDeclaration Microsoft.Xna.Framework.Graphics.IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            /// <summary>
            /// The scale starts at zero, so a slot draws nothing until RegisterDraw fills it. The
            /// cannon and flag pole scales start at 1.
            /// </summary>
            public Vertex(int playerIndex)
            {
                Position = Vector3.Zero;
                RotMat0 = Vector3.Zero;
                RotMat1 = Vector3.Zero;
                RotMat2 = Vector3.Zero;
                Scale = Vector3.Zero;

                // compute the colormap index
                IndexAndTwoRotations = Vector3.UnitX * (playerIndex + 0.5f);

                Scales_Cannon_FlagPole = Vector3.One;
                Tracks = Vector2.Zero;

                Acceleration = Velocity = Vector3.Zero;
                DeathInfo = Vector4.Zero;
            }
        }
        #endregion

        #region Tank Data
        /// <summary>
        /// Holds the single shared vertex and index buffer built by LoadContent and drawn by
        /// DrawAll.
        /// </summary>
        struct TankPart
        {
            public static Microsoft.Xna.Framework.Graphics.VertexBuffer VB;
            public static Microsoft.Xna.Framework.Graphics.IndexBuffer IB;
        }

        /// <summary>
        /// Layout used to copy the model's vertex data into memory with GetData: a position then a
        /// normal, 24 bytes per vertex. It only reads correctly if the model's vertices have
        /// exactly that layout.
        /// </summary>
        struct VertexPositionNormal : Microsoft.Xna.Framework.Graphics.IVertexType
        {
            public Vector3 Position;
            public Vector3 Normal;

            public static readonly Microsoft.Xna.Framework.Graphics.VertexDeclaration VertexDeclaration = new Microsoft.Xna.Framework.Graphics.VertexDeclaration(new[]{
                new Microsoft.Xna.Framework.Graphics.VertexElement (0, Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Position, 0),
                new Microsoft.Xna.Framework.Graphics.VertexElement (sizeof(float)*3, Microsoft.Xna.Framework.Graphics.VertexElementFormat.Vector3, Microsoft.Xna.Framework.Graphics.VertexElementUsage.Normal, 0)
            });

            public VertexPositionNormal(object nothing)
            {
                Position = Vector3.Zero;
                Normal = Vector3.Zero;
            }

            Microsoft.Xna.Framework.Graphics.VertexDeclaration Microsoft.Xna.Framework.Graphics.IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }
        }
        #endregion
    }
}
