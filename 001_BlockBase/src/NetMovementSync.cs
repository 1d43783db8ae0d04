/*
 * Turns the local player's tank state into a compact binary sync packet, and turns such packets
 * back into a remote player's movement state and machine-gun projectiles. Write and Read must
 * handle the same fields in the same order. Position is stored as 16-bit fractions of the level
 * size plus a margin. Orientation uses signed bytes; rotations, velocity and inputs use shorts. Up
 * to three recent machine-gun shots are flagged in the high bits of the message ID byte by
 * PackMessageID. Only when a flag is set does the packet carry two extra shot fields, which Read
 * reads back and then fills in the frames between packets.
 */
namespace BlockBase
{
    using BlockData;
    using Maximinus;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Net;
    using System;
    using static BlockBase.Updates;

    public class NetMovementSync
    {
        /// <summary>
        /// Positions up to 30 units outside the level on every side can still be encoded, because
        /// PackPosition and UnpackPosition widen each axis by this margin at both ends.
        /// </summary>
        private const int PackPositionGapInEveryDirection = 30;
        /// <summary>
        /// Flag bits for shot slots 0, 1 and 2, stacked above the message ID; this only works while
        /// every message ID stays below 16.
        /// </summary>
        private const byte IDbitMG0 = 16;
        private const byte IDbitMG1 = 0x20;
        private const byte IDbitMG2 = 0x40;

        public static void Write(PacketWriter packetWriter)
        {
            Movement playerMovement = Player.LocalPlayer.Movement;
            // Three ushorts make up 6 bytes, and the whole fixed part is 31 bytes: position 6,
            // orientation 6, turret 2, cannon 2, velocity 6, look 4, move 4 and the trigger/alive
            // byte 1.
            packetWriter.Write(PackPosition(playerMovement.StateSimulation.position.X, LevelData.Current.Size.X));
            packetWriter.Write(PackPosition(playerMovement.StateSimulation.position.Y, LevelData.Current.Size.Y));
            packetWriter.Write(PackPosition(playerMovement.StateSimulation.position.Z, LevelData.Current.Size.Z));
            // Only Forward and Up go out, at one byte per component; the receiver rebuilds Left
            // from their cross product.
            packetWriter.Write(DoubleRatioToByte(playerMovement.StateSimulation.orientationBase.Forward.X));
            packetWriter.Write(DoubleRatioToByte(playerMovement.StateSimulation.orientationBase.Forward.Y));
            packetWriter.Write(DoubleRatioToByte(playerMovement.StateSimulation.orientationBase.Forward.Z));
            packetWriter.Write(DoubleRatioToByte(playerMovement.StateSimulation.orientationBase.Up.X));
            packetWriter.Write(DoubleRatioToByte(playerMovement.StateSimulation.orientationBase.Up.Y));
            packetWriter.Write(DoubleRatioToByte(playerMovement.StateSimulation.orientationBase.Up.Z));
            // The turret angle is sent as a 0..1 fraction of a full turn, so any angle outside
            // 0..2π is clamped to that range.
            packetWriter.Write(SingleRatioToShort(playerMovement.StateSimulation.rotationTurret / MathHelper.TwoPi));
            // Cannon rotation and velocity are sent as signed fractions of their maximums;
            // anything beyond ±1 is clamped.
            packetWriter.Write(DoubleRatioToShort(playerMovement.StateSimulation.rotationCannon / Movement.RotationCannonMax));
            Vector3 velocityRatio = playerMovement.StateSimulation.velocity / Movement.MaxVeloLen;
            packetWriter.Write(DoubleRatioToShort(velocityRatio.X));
            packetWriter.Write(DoubleRatioToShort(velocityRatio.Y));
            packetWriter.Write(DoubleRatioToShort(velocityRatio.Z));
            packetWriter.Write(DoubleRatioToShort(playerMovement.inputLook.X));
            packetWriter.Write(DoubleRatioToShort(playerMovement.inputLook.Y));
            packetWriter.Write(DoubleRatioToShort(playerMovement.inputMove.X));
            packetWriter.Write(DoubleRatioToShort(playerMovement.inputMove.Y));
            // The trigger is stored in the low 7 bits as 0..127, and the top bit (0x80) is set
            // while the tank is alive, so both fit in one byte.
            byte triggerAndAlive = (byte) (Utils.clampRatio(playerMovement.inputSensitivityFactorFromTrigger) * 127f);
            if (!playerMovement.player.Movement.Dead)
            {
                triggerAndAlive += 0x80;
            }
            packetWriter.Write(triggerAndAlive);
            // The extra shot fields are sent whenever any slot holds a shot; Read expects them
            // exactly when any flag bit is set, so the two agree only if PackMessageID has already
            // cleared the slots it did not flag.
            if ((Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[0].HasValue || Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1].HasValue) || Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2].HasValue)
            {
                // With one frame per packet, slot 1 takes the newest shot, so its exact direction
                // rides in the first field; the receiver uses that direction for the slot 0
                // projectile.
                if (Maximinus.Networking.Utils.FrameBetweenSyncPackets == 1)
                {
                    Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1] = Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[0];
                }
                // Slot 0 has no position field of its own, because the receiver rebuilds it from
                // the cannon exit point.
                WriteMGfield(packetWriter, Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1]);
                WriteMGfield(packetWriter, Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2]);
            }
        }

        private static void WriteMGfield(PacketWriter packetWriter, Matrix? mgPosDir)
        {
            // An empty slot is written as six zero shorts (12 bytes), the same size as a filled
            // field, so the reader's offsets stay fixed.
            if (mgPosDir == null)
            {
                for (int k = 0; k < 6; k++)
                {
                    packetWriter.Write((short) 0);
                }
            }
            else
            {
                Vector3 translation = mgPosDir.Value.Translation;
                Vector3 forward = mgPosDir.Value.Forward;
                packetWriter.Write(PackPosition(translation.X, LevelData.Current.Size.X));
                packetWriter.Write(PackPosition(translation.Y, LevelData.Current.Size.Y));
                packetWriter.Write(PackPosition(translation.Z, LevelData.Current.Size.Z));
                packetWriter.Write(DoubleRatioToShort(forward.X));
                packetWriter.Write(DoubleRatioToShort(forward.Y));
                packetWriter.Write(DoubleRatioToShort(forward.Z));
            }
        }

        /// <summary>
        /// Sends the value through the same ushort encoding used on the wire, so positions computed
        /// on the receiving side sit on the same grid as transmitted ones.
        /// </summary>
        private static Vector3 RoundHighPrecisionPosition(Vector3 position)
        {
            Vector3 roundedPosition;
            UnpackPosition(PackPosition(position.X, LevelData.Current.Size.X), PackPosition(position.Y, LevelData.Current.Size.Y), PackPosition(position.Z, LevelData.Current.Size.Z), out roundedPosition);
            return roundedPosition;
        }

        /// <summary>
        /// Quantizes each component to the 16-bit signed wire format and back.
        /// </summary>
        private static Vector3 RoundHighPrecisionDirection(Vector3 direction) => 
            new Vector3(DoubleRatioFromShort(DoubleRatioToShort(direction.X)), DoubleRatioFromShort(DoubleRatioToShort(direction.Y)), DoubleRatioFromShort(DoubleRatioToShort(direction.Z)));

        /// <summary>
        /// Maps [-30, size+30] to [0, 65535]. For example, with size 100 and position 50:
        /// (50+30)/160 = 0.5, which gives 32767. One step is about 160/65535 ≈ 0.0024 units.
        /// </summary>
        private static ushort PackPosition(float position, int dimensionLength)
        {
            float amount = (position + PackPositionGapInEveryDirection) / ((float) (dimensionLength + 2 * PackPositionGapInEveryDirection));
            return (ushort) (Utils.clampRatio(amount) * 65535f);
        }

        private static void UnpackPosition(ushort packedX, ushort packedY, ushort packedZ, out Vector3 position)
        {
            // Reverses PackPosition using the current level size, so sender and receiver must have
            // the same level loaded.
            position = new Vector3((packedX / 65535f) * (LevelData.Current.Size.X + 2 * PackPositionGapInEveryDirection) - PackPositionGapInEveryDirection, (packedY / 65535f) * (LevelData.Current.Size.Y + 2 * PackPositionGapInEveryDirection) - PackPositionGapInEveryDirection, (packedZ / 65535f) * (LevelData.Current.Size.Z + 2 * PackPositionGapInEveryDirection) - PackPositionGapInEveryDirection);
        }

        /// <summary>
        /// Builds the header byte. For Sync messages it adds one flag per shot slot that should be
        /// sent, and it clears older slots that cannot belong to this packet's interval.
        /// </summary>
        public static byte PackMessageID(NetCallbacks.MessageID messageID)
        {
            byte packedID = (byte) messageID;
            // An ID that already reaches into the flag bits would be misread, so it is returned
            // unflagged after a debugger break.
            if (packedID >= IDbitMG0)
            {
                Utils.BreakDebugger();
                return packedID;
            }
            if (messageID == NetCallbacks.MessageID.Sync)
            {
                if (Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[0] != null)
                {
                    packedID = (byte) (packedID + IDbitMG0);
                }
                if (Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1] != null)
                {
                    // Slot 1 is a shot from one frame earlier, which only fits the interval when
                    // packets are more than one frame apart; otherwise it is discarded.
                    if (Maximinus.Networking.Utils.FrameBetweenSyncPackets <= 1)
                    {
                        Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1] = null;
                    }
                    else
                    {
                        packedID = (byte) (packedID + IDbitMG1);
                    }
                }
                if (Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2] != null)
                {
                    // In the same way, slot 2 is kept only when packets are more than two frames
                    // apart.
                    if (Maximinus.Networking.Utils.FrameBetweenSyncPackets <= 2)
                    {
                        Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2] = null;
                    }
                    else
                    {
                        packedID = (byte) (packedID + IDbitMG2);
                    }
                }
            }
            return packedID;
        }

        /// <summary>
        /// Strips the flags from the highest down by comparison and subtraction. This works because
        /// the base ID is below 16. For example, 0x53 yields MG2 and MG0 with ID 3.
        /// </summary>
        public static NetCallbacks.MessageID UnpackMessageID(byte input, out bool firingMG0, out bool firingMG1, out bool firingMG2)
        {
            firingMG0 = false;
            firingMG1 = false;
            firingMG2 = false;
            if (input >= IDbitMG2)
            {
                firingMG2 = true;
                input = (byte) (input - IDbitMG2);
            }
            if (input >= IDbitMG1)
            {
                firingMG1 = true;
                input = (byte) (input - IDbitMG1);
            }
            if (input >= IDbitMG0)
            {
                firingMG0 = true;
                input = (byte) (input - IDbitMG0);
            }
            return (NetCallbacks.MessageID) input;
        }

        /// <summary>
        /// Clamps to [-1, 1] and spreads the value over the full short range: -1 becomes -32768, 1
        /// becomes 32767, and 0 lerps to -0.5, which truncates to 0.
        /// </summary>
        private static short DoubleRatioToShort(float doubleRatio) => 
            ((short) MathHelper.Lerp(-32768f, 32767f, (Utils.clampDoubleRatio(doubleRatio) + 1f) / 2f));

        private static float DoubleRatioFromShort(short value) => 
            (((float) value) / 32767f);

        /// <summary>
        /// Clamps to [0, 1] and maps it onto the whole short range; SingleRatioFromShort shifts by
        /// 32768 and divides by 65535 to undo this.
        /// </summary>
        private static short SingleRatioToShort(float singleRatio) => 
            ((short) MathHelper.Lerp(-32768f, 32767f, Utils.clampRatio(singleRatio)));

        private static float SingleRatioFromShort(short value) => 
            (((float) (value - -32768)) / 65535f);

        /// <summary>
        /// Unsigned byte form for 0..1 ratios, truncated toward zero.
        /// </summary>
        private static byte SingleRatioToByte(float singleRatio) => 
            ((byte) (Utils.clampRatio(singleRatio) * 255f));

        private static float SingleRatioFromByte(byte value) => 
            (((float) value) / 255f);

        /// <summary>
        /// Maps [-1, 1] onto 0..255 with truncation. For example, 0 becomes 127.5, which truncates
        /// to 127, and decodes to about -0.004; that is why the orientation vectors are normalized
        /// after decoding.
        /// </summary>
        private static byte DoubleRatioToByte(float doubleRatio) => 
            ((byte) (((Utils.clampDoubleRatio(doubleRatio) + 1f) / 2f) * 255f));

        private static float DoubleRatioFromByte(byte value) => 
            MathHelper.Lerp(-1f, 1f, ((float) value) / 255f);

        private static void UnpackOrientation(PacketReader packetReader, ref Matrix orientation)
        {
            // Reads six bytes in the order Write sent them: Forward x, y, z, then Up x, y, z.
            orientation.Forward = Vector3.Normalize(new Vector3(DoubleRatioFromByte(packetReader.ReadByte()), DoubleRatioFromByte(packetReader.ReadByte()), DoubleRatioFromByte(packetReader.ReadByte())));
            orientation.Up = Vector3.Normalize(new Vector3(DoubleRatioFromByte(packetReader.ReadByte()), DoubleRatioFromByte(packetReader.ReadByte()), DoubleRatioFromByte(packetReader.ReadByte())));
            // Left is recomputed, not sent, so the matrix holds the received Forward and Up plus
            // their normalized cross product.
            orientation.Left = Vector3.Normalize(Vector3.Cross(orientation.Up, orientation.Forward));
        }

        /// <summary>
        /// Reads the fields in exactly the order Write wrote them. The flag arguments come from
        /// UnpackMessageID and decide whether the two trailing shot fields are present.
        /// </summary>
        public static void Read(PacketReader packetReader, ref MovementState stateToReadInto, bool firingMG0, bool firingMG1, bool firingMG2, Player senderLocalInstance, float remoteGameTime)
        {
            UnpackPosition(packetReader.ReadUInt16(), packetReader.ReadUInt16(), packetReader.ReadUInt16(), out stateToReadInto.position);
            UnpackOrientation(packetReader, ref stateToReadInto.orientationBase);
            stateToReadInto.rotationTurret = SingleRatioFromShort(packetReader.ReadInt16()) * MathHelper.TwoPi;
            stateToReadInto.rotationCannon = DoubleRatioFromShort(packetReader.ReadInt16()) * Movement.RotationCannonMax;
            // Runs only after the base orientation and both rotations from this packet are in
            // place.
            stateToReadInto.ComputeMatrixOtherThanBase();
            stateToReadInto.velocity = new Vector3(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16())) * Movement.MaxVeloLen;
            stateToReadInto.VeloLen = stateToReadInto.velocity.Length();
            Vector2 inputLook = new Vector2(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));
            Vector2 inputMove = new Vector2(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));
            // The top bit is the alive flag and the low seven bits are the trigger level, 0..127,
            // which is rescaled to 0..1.
            byte triggerAndAlive = packetReader.ReadByte();
            bool alive = false;
            if (triggerAndAlive >= 0x80)
            {
                alive = true;
                triggerAndAlive = (byte) (triggerAndAlive - 0x80);
            }
            senderLocalInstance.Movement.inputLook = inputLook;
            senderLocalInstance.Movement.inputMove = inputMove;
            senderLocalInstance.Movement.inputSensitivityFactorFromTrigger = ((float) triggerAndAlive) / 127f;
            // A tank that is dead here is revived only if the packet is more than 0.3 s away from
            // the recorded death time, so packets sent around the moment of death do not undo it.
            if ((alive && senderLocalInstance.Movement.Dead) && (Math.Abs(remoteGameTime - senderLocalInstance.Movement.DeathTime) > 0.3f))
            {
                senderLocalInstance.Movement.ResetDeathState();
            }
            if (!firingMG0 && (!firingMG1 && !firingMG2))
            {
                // A time far in the past marks the sender as not currently firing.
                senderLocalInstance.NetPlayer.LastTimeFiringRemoteMG = -300.0;
            }
            else
            {
                // Both fields are always read together, matching Write, even if only one flag is
                // set; empty fields decode to roughly the margin corner with a zero direction.
                Vector3 posMG1;
                UnpackPosition(packetReader.ReadUInt16(), packetReader.ReadUInt16(), packetReader.ReadUInt16(), out posMG1);
                Vector3 dirMG1 = new Vector3(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));
                Vector3 posMG2;
                UnpackPosition(packetReader.ReadUInt16(), packetReader.ReadUInt16(), packetReader.ReadUInt16(), out posMG2);
                Vector3 dirMG2 = new Vector3(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));
                if (firingMG0)
                {
                    // The newest shot starts at the quantized cannon exit of the received state.
                    // Its direction comes from field 1 when Write copied it there; otherwise it
                    // uses the quantized gun forward vector.
                    NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance, RoundHighPrecisionPosition(stateToReadInto.ComputeCannonExitPosForFiring), (dirMG1 != Vector3.Zero) ? dirMG1 : RoundHighPrecisionDirection(stateToReadInto.orientationGuns.Forward), remoteGameTime, 0);
                }
                if (firingMG1)
                {
                    // Shots in slots 1 and 2 are backdated by one and two frame times.
                    NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance, posMG1, dirMG1, remoteGameTime - (1f * MaximinusGame.FrameTimeSeconds), 1);
                }
                if (firingMG2)
                {
                    NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance, posMG2, dirMG2, remoteGameTime - (2f * MaximinusGame.FrameTimeSeconds), 2);
                    // Only when the sender's previous machine-gun projectile is less than eight
                    // frames old are frames 3 up to FrameBetweenSyncPackets-1 filled in by
                    // interpolating from slot 2 toward that projectile.
                    if (Time.TimeSince(senderLocalInstance.NetPlayer.LastRemoteMGproj.Time) < (MaximinusGame.FrameTimeSeconds * 8f))
                    {
                        int frame = 3;
                        while (frame < Maximinus.Networking.Utils.FrameBetweenSyncPackets)
                        {
                            // For example, with 6 frames between packets, frames 3, 4 and 5 get
                            // fractions 1/4, 2/4 and 3/4; a fraction of 1 would fall exactly on
                            // the previous projectile.
                            float fraction = ((float) (frame - 2)) / ((float) (Maximinus.Networking.Utils.FrameBetweenSyncPackets - 2));
                            // A failure while spawning one filled-in shot only breaks into the
                            // debugger, and the loop goes on with the next frame.
                            try
                            {
                                NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance, Vector3.Lerp(posMG2, senderLocalInstance.NetPlayer.LastRemoteMGproj.Pos, fraction), Vector3.Normalize(Vector3.Lerp(dirMG2, senderLocalInstance.NetPlayer.LastRemoteMGproj.Dir, fraction)), remoteGameTime - (frame * MaximinusGame.FrameTimeSeconds), frame);
                            }
                            catch (Exception exception)
                            {
                                Utils.BreakDebugger(exception);
                            }
                            frame++;
                        }
                        return;
                    }
                }
            }
        }
    }
}
