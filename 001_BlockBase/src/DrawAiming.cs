/*
 * Draws the local player's aiming aids with the caller's effect, each faded by that weapon's
 * transition value from the player's gun: a curved gravity ray and landing block for the mortar, a
 * straight ray with a hit box for the machine gun, and a laser plus target frame for the builder.
 * Draw first binds the shared block model's vertex and index buffers and the AimingRay technique.
 * Any branch that swaps the technique or the buffers switches them back before the next branch
 * draws. The mortar branch also publishes its predicted impact point in CannonEndPos.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Maximinus;
using BlockData;

namespace BlockBase
{
    public class DrawAiming
    {
        // DrawAiming 
        //

            // cannon ray vertex fx animation
            public static Projectile.VertexRay[] CannonRayLeft; // b/c of colors and alpha, it must vary w time, but then we'll need to pull this data into the GPU.. not really worth it, and the drawing vertex effectors don't allow dynamic changes
            /// <summary>
            /// Paired with CannonRayLeft, and must be at least as long as it, since Draw writes
            /// both arrays from the same sample count (CannonRayLeft.Length / 2). Draw writes only
            /// each vertex's Position, so every other vertex field keeps whatever was set when the
            /// arrays were built.
            /// </summary>
            public static Projectile.VertexRay[] CannonRayUp;
             
            //
            private static readonly string timerulerStr = "D AIMING";
            /// <summary>
            /// Cross-section of the machine gun ray box: 0.25 on X and Y. Only X and Y are read,
            /// because Draw supplies the ray length as the Z scale.
            /// </summary>
            private static readonly Vector3 MachineGunRayPreScale = (Vector3.UnitX + Vector3.UnitY) * 0.25f;
            private static readonly Vector3 BuildGunRayPreScale = (Vector3.UnitX + Vector3.UnitY) * 0.25f;
            /// <summary>
            /// For a unit box centred on the origin, shifting it half a unit along -Z puts it
            /// between z = -1 and 0. Scaling Z by the length t then stretches it from 0 to -t.
            /// XNA's Forward is -Z, so after the cannon frame it runs from the cannon exit out to
            /// distance t along the aim.
            /// </summary>
            private static readonly Matrix MachineGunRayPreTransform = Matrix.CreateTranslation(-Vector3.UnitZ * 0.5f);
            public static void Draw(Effect Effect)
            {
                // Every early return happens before Debug_TimeRuler_BeginMark, so the begin and
                // end marks at the two ends of Draw stay paired.
                if (!LevelData.ReadyForDisplay)
                    return;
                if (Player.LocalPlayer.Movement.Dead)
                    return; // no need
                if (Updates.IsIntro)
                    return; // the rest of the draw scene has to happen anyways
                if (LoadScreen.Enabled)
                    return;
                if (NetGame.IsNetworkGame)
                    if (!NetGame.IsPlaying)
                        return;
                MaximinusGame.Debug_TimeRuler_BeginMark(timerulerStr, Color.LightPink);

                // Culling is off so the flat ray strips and boxes show from either side.
                LevelData.Device.RasterizerState = RasterizerState.CullNone;

                Effect.CurrentTechnique = Effect.Techniques["AimingRay"];
                MaximinusGame.Draw2D.Device.SetVertexBuffer(SpecialBlocks.BlockModel.VertexBuffer); // shared with block exploring velocity MVP
                MaximinusGame.Draw2D.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;

                // cannon aiming ray
                float alpha = Player.LocalPlayer.gun.Transition(Gun.Type.Mortar);
                // A non-positive transition skips the whole mortar branch. CannonEndPos is only
                // cleared inside this branch, so while the mortar aim is hidden it keeps its last
                // value.
                if (alpha > 0)
                {
                    Effect.Parameters["AimingRayColor"].SetValue(Vector3.UnitX);
                    Effect.Parameters["Alpha"].SetValue((0.8f) * alpha);

                    Matrix cannonFrame = Player.LocalPlayer.Movement.StateDisplay.Orientation(Tank.IndexCannon); // on the mouth where the ray seems it comes off.. could be in the middle of the balloon to sound realistic?
                    Vector3 source     = Player.LocalPlayer.Movement.CannonExitPos;
                    
                    // find where it will end up
                    float endPortion = -1;
                    // Stays null if no solid block is met within the 199 samples below.
                    CannonEndPos = null;
                    // Samples the arc at times t / speed, t = 1..199, so consecutive samples are 1
                    // / speed apart in time, about one unit of travel at the launch speed. Each
                    // sample's block is tested for solidity, and the first solid one ends the
                    // search.
                    for (int t = 1; t < 200 ; t++)
                    {
                        float speed = SpecialBlocks.Vertex.Speeds[0];
                        float time = t / speed;

                        // compute whats the exact end position 
                        Vector3 probedPos = SpecialBlocks.Vertex.ComputePositionProjWithGravity(source, cannonFrame.Forward * speed, time, 0);
                        if (t > 0)
                        {
                            Point3D probeBlockPos = Point3D.FromVector3(probedPos);
                            if (LevelData.Current.IsSolid(probeBlockPos))
                            {
                                // we found it
                                CannonEndPos = probedPos;

                                // step back to the last free block
                                probeBlockPos = Point3D.FromVector3(SpecialBlocks.Vertex.ComputePositionProjWithGravity(source, cannonFrame.Forward * speed, (t - 1) / speed, 0));                                                                             
                                // The landing marker goes on the block of the previous, still free
                                // sample, moved by half a unit to that block's centre. It is drawn
                                // with the cannon block buffer, which has no index buffer, hence
                                // DrawPrimitives with VertexCount / 3 triangles.
                                Effect.CurrentTechnique = Effect.Techniques["BuilderAimingBlock"];
                                Effect.Parameters["World"].SetValue(Matrix.CreateTranslation(probeBlockPos.ToVector3 + (Vector3.One * 0.5f)));
                                Effect.CurrentTechnique.Passes[0].Apply();
                                MaximinusGame.Draw2D.Device.SetVertexBuffer(Gun.CannonAimingBlocksVB);
                                MaximinusGame.Draw2D.Device.DrawPrimitives(PrimitiveType.TriangleList, 0, Gun.CannonAimingBlocksVB.VertexCount / 3);

                                // restore
                                MaximinusGame.Draw2D.Device.SetVertexBuffer(SpecialBlocks.BlockModel.VertexBuffer);
                                MaximinusGame.Draw2D.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
                                Effect.CurrentTechnique = Effect.Techniques["AimingRay"];
                                
                                // Time of the last free sample. For example, with speed 20 and a
                                // hit at t = 41, endPortion is 40 / 20 = 2.
                                endPortion = (t - 1) / speed;
                                break;
                            }
                        }
                    }

                    // vertex buffer posiition
                    float lifeTime = SpecialBlocks.Vertex.LifeTimes[0];
                    // With no hit, endPortion stays -1 and the ray spans the projectile's whole
                    // lifetime instead.
                    float attackPortion = endPortion < 0 ? lifeTime : endPortion;

                    int subV = CannonRayLeft.Length / 2;
                    for (int i = 0; i < subV; i++) 
                    {
                        // pitch runs from 0 to 1 over the samples, and raising it to the fifth
                        // power packs samples near the cannon. For example, with subV = 11, i = 5
                        // gives pitch 0.5, which becomes 0.03125, so the sixth sample sits at
                        // about 3% of attackPortion.
                        float pitch         = i / (float)(subV - 1);
                        float temporalPitch = (float)System.Math.Pow(pitch, 5);
                        float t    = temporalPitch * attackPortion;
                        var position    = SpecialBlocks.Vertex.ComputePositionProjWithGravity(source, cannonFrame.Forward * SpecialBlocks.Vertex.Speeds[0], t, 0);
                        float thicknessFactor = 0.25f;
                        // Each sample yields two vertices, 0.25 either side of the arc, one pair
                        // along Left and one along Up. This builds two crossed ribbons, 0.5 wide,
                        // that stay visible from any side.
                        CannonRayLeft[i * 2].Position        = position + cannonFrame.Left * thicknessFactor;
                        CannonRayLeft[(i * 2) + 1].Position  = position - cannonFrame.Left * thicknessFactor;
                        CannonRayUp[i * 2].Position          = position + cannonFrame.Up * thicknessFactor;
                        CannonRayUp[(i * 2) + 1].Position    = position - cannonFrame.Up * thicknessFactor;
                    }
                    // The ray vertices are already in world space.
                    Effect.Parameters["World"].SetValue(Matrix.Identity);
                    
                    // The ribbons use the full transition alpha, while the landing block above
                    // used 0.8 of it.
                    Effect.Parameters["Alpha"].SetValue(alpha);
                    Effect.CurrentTechnique.Passes[0].Apply();
                    // A triangle strip of N interleaved vertices makes N - 2 triangles.
                    MaximinusGame.Draw2D.Device.DrawUserPrimitives<Projectile.VertexRay>(PrimitiveType.TriangleStrip, CannonRayLeft, 0, CannonRayLeft.Length - 2);
                    MaximinusGame.Draw2D.Device.DrawUserPrimitives<Projectile.VertexRay>(PrimitiveType.TriangleStrip, CannonRayUp, 0, CannonRayUp.Length - 2);

                    // restore
                    MaximinusGame.Draw2D.Device.SetVertexBuffer(SpecialBlocks.BlockModel.VertexBuffer);
                    MaximinusGame.Draw2D.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
                }

                // machine gun
                alpha = Player.LocalPlayer.gun.Transition(Gun.Type.MG);
                if (alpha > 0)
                {
                    // if the local player is using direct aiming
                    if (MaximinusGame.Instance.Camera.ZoomFactor <= 0.1f)
                    {
                        // if the bullet is mature enough
                        if (Player.LocalPlayer.gun.DisplayMachineGunRayTransition > 0)
                        {
                            Matrix machineGunFrame = Player.LocalPlayer.Movement.StateDisplay.Orientation(Tank.IndexCannon);
                            Vector3 source = Player.LocalPlayer.Movement.CannonExitPos;
                            int t = 1;
                            // Steps one unit at a time along the straight aim for up to 99 units,
                            // with no gravity.
                            for (; t < 100; t++)
                            {
                                Point3D probeBlockPos = Point3D.FromVector3(source + (machineGunFrame.Forward * t));
                                if (LevelData.Current.IsSolid(probeBlockPos))
                                {
                                    // The step back leaves t at the last free distance, or at 0
                                    // when the very first unit is already solid.
                                    t--;
                                    break;
                                }
                            }
                            // When t is 0 the muzzle is against a wall and nothing is drawn.
                            if (t > 0)
                            {
                                Effect.Parameters["Alpha"].SetValue(Player.LocalPlayer.gun.DisplayMachineGunRayTransition * alpha * 0.8f);
                                Effect.Parameters["AimingRayColor"].SetValue(Vector3.UnitX);
                                // Reached only when no solid block was hit (the loop ends with t =
                                // 100). The ray is then drawn 200 long, and its end marker floats
                                // unsnapped.
                                if (t >= 100)
                                    t *= 2;

                                // display the hit point
                                Vector3 worldPos = source + machineGunFrame.Forward * t;
                                // A hit point is snapped to its block's centre so the marker
                                // outlines the whole block.
                                if (t < 100)
                                    worldPos = Point3D.FromVector3(worldPos).ToVector3 + (Vector3.One * .5f); // make it solid                              
                                Effect.Parameters["World"].SetValue((Matrix.CreateScale(1.1f)) * Matrix.CreateTranslation(worldPos));
                                Effect.CurrentTechnique.Passes[0].Apply();
                                // 36 indices forming 12 triangles, the cube of the block model.
                                // The hit marker is 1.1 times its size so it encloses the target
                                // block.
                                MaximinusGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12 /* box primitives*/);

                                // display the ray
                                Effect.Parameters["World"].SetValue(MachineGunRayPreTransform * Matrix.CreateScale(MachineGunRayPreScale.X, MachineGunRayPreScale.Y, t) * machineGunFrame * Matrix.CreateTranslation(source));
                                Effect.CurrentTechnique.Passes[0].Apply();
                                MaximinusGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12 /* box primitives*/);
                            }
                        }
                    }
                }       

                // built gun aiming ray
                float builderAlpha = Player.LocalPlayer.gun.Transition(Gun.Type.Builder);
                // SmoothStep eases CanFireBuilderTransition, so 0 gives 0.2 grey and 1 gives
                // white. This is computed even when the builder is hidden.
                Vector3 HitColor = Vector3.Lerp(Vector3.One * 0.2f, Vector3.One, MathHelper.SmoothStep(0f, 1f,Player.LocalPlayer.gun.CanFireBuilderTransition)); // dark if can't build, white if it can
                if (builderAlpha > 0)
                {
                    Matrix builderFrame = Player.LocalPlayer.Movement.StateDisplay.Orientation(Tank.IndexCannon);
                    Vector3 source = Player.LocalPlayer.Movement.CannonExitPos;
                    // The laser is 100 long when no block is targeted, and otherwise ends at
                    // BuilderSelectedBlockDistance.
                    float selectionT = 100;
                    
                    // if we are targeting a block
                    selectionT = Player.LocalPlayer.gun.BuilderSelectedBlockDistance == null ? 100 : Player.LocalPlayer.gun.BuilderSelectedBlockDistance.Value;

                    // display laser
                    Effect.Parameters["AimingRayColor"].SetValue(HitColor);
                    Effect.Parameters["Alpha"].SetValue(builderAlpha * 0.8f);
                    // Same box transform as the machine gun ray, with selectionT as the length.
                    Effect.Parameters["World"].SetValue(MachineGunRayPreTransform * Matrix.CreateScale(BuildGunRayPreScale.X, BuildGunRayPreScale.Y, selectionT) * builderFrame * Matrix.CreateTranslation(source));
                    Effect.CurrentTechnique.Passes[0].Apply();
                    MaximinusGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12 /* box primitives*/);

                    // if we can build
                    if (Player.LocalPlayer.gun.DisplayBuilderBlockTransition > 0 && Player.LocalPlayer.gun.CanFireBuilderTransition > 0)
                    {
                        // showing the wireframe
                        Effect.Parameters["AimingRayColor"].SetValue(HitColor * 0.7f);
                        Effect.Parameters["Alpha"].SetValue(builderAlpha * Player.LocalPlayer.gun.CanFireBuilderTransition * Player.LocalPlayer.gun.DisplayBuilderBlockTransition * 0.8f /* NOT max alpha */);                      
                        // This cull mode is still set when Draw returns, since nothing later in
                        // the method resets it.
                        MaximinusGame.Draw2D.Device.RasterizerState = RasterizerState.CullCounterClockwise;
                        // BuilderSelectedBlock is used as given, with no half-unit offset added
                        // here.
                        Effect.Parameters["World"].SetValue(Matrix.CreateTranslation(Player.LocalPlayer.gun.BuilderSelectedBlock));

                        // draw frame around target
                        Effect.CurrentTechnique = Effect.Techniques["BuilderAimingBlock"];
                        Effect.CurrentTechnique.Passes[0].Apply();
                        MaximinusGame.Draw2D.Device.SetVertexBuffer(Gun.BuilderAimingBlocksVB);
                        MaximinusGame.Draw2D.Device.DrawPrimitives(PrimitiveType.TriangleList, 0, Gun.BuilderAimingBlocksVB.VertexCount / 3);
                        
                        // restore
                        Effect.CurrentTechnique = Effect.Techniques["AimingRay"];
                        MaximinusGame.Draw2D.Device.SetVertexBuffer(SpecialBlocks.BlockModel.VertexBuffer);
                        MaximinusGame.Draw2D.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
                    }                                    
                }
                
                MaximinusGame.Debug_TimeRuler_EndMark(timerulerStr);
            }

            /// <summary>
            /// Predicted mortar impact for the current frame, read outside this class. It is set
            /// only while the mortar aim is visible and a hit is found.
            /// </summary>
            public static Vector3? CannonEndPos = null;
    }
}
