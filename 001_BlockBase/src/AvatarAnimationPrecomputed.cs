/*
 * Samples an avatar animation preset once per game frame at construction and stores each frame's
 * bone transforms, and optionally its facial expression, so playback becomes a table lookup by
 * frame count. The constructor picks a loop length, derives the frame count from the game's fixed
 * time step, then moves the animation to each position given by Position and copies its bones. The
 * special mode plays the clap preset over a one-second loop that sways a few hundredths of a
 * second around one fixed point in that clip. BoneInRange lets callers keep only arm bones, only
 * the others, or all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Maximinus;

namespace BlockBase
{
    public class AvatarAnimationPrecomputed
    {
        public enum SpacialRange
        {
            All,
            OnlyArms,
            AllButArms,
        }
        enum Special
        {
            None,
            ArmsBentDoingThingsWithHands
        }

        /// <summary>
        /// Builds a new table on every read, sampling the animation again each time; the result
        /// uses the special one-second loop and stores no expressions.
        /// </summary>
        public static AvatarAnimationPrecomputed ArmsBentDoingThingsWithHands
        {
            get { return new AvatarAnimationPrecomputed(AvatarAnimationPreset.Clap, false, SpacialRange.OnlyArms, Special.ArmsBentDoingThingsWithHands); }
        }

        private readonly AvatarAnimationPrecomputed.SpacialRange spacialRange;

        public readonly int NbFrames;
        private readonly List<Matrix>[] transformsIndexedOnFrame;
        private readonly AvatarExpression[] expressionsIndexedOnFrame;

        public Matrix BoneTransform(int timeInFrames, int boneIndex)
        {
            // Indices wrap modulo NbFrames, so playback loops: with 59 frames, time 65 reads frame
            // 6.
            return transformsIndexedOnFrame[timeInFrames % NbFrames][boneIndex];
        }
        public AvatarExpression Expression(int timeInFrames)
        {
            // The array exists only when the constructor got computeExpressions true; otherwise it
            // is null.
            return expressionsIndexedOnFrame[timeInFrames % NbFrames];
        }

        public AvatarAnimationPrecomputed(AvatarAnimationPreset preset, bool computeExpressions, SpacialRange spacialRange)
            : this(preset, computeExpressions, spacialRange, Special.None)
        {
        }

        private AvatarAnimationPrecomputed(AvatarAnimationPreset preset, bool computeExpressions, SpacialRange spacialRange, Special special)
        {
            this.spacialRange = spacialRange;
            var avatarAnimation = new AvatarAnimation(preset);
            var length = 0d;
            switch (special)
            {
                case Special.None:
                    length = avatarAnimation.Length.TotalSeconds;
                    break;
                case Special.ArmsBentDoingThingsWithHands:
                    length = 1;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Truncates to whole steps: a 2 s clip with a 0.0333667 s step gives 59.94, so 59
            // frames, and the one-second special loop gives 29.
            NbFrames = (int)(length / MaximinusGame.Instance.TargetElapsedTime.TotalSeconds);
            transformsIndexedOnFrame = new List<Matrix>[NbFrames];
            if (computeExpressions)
            {
                expressionsIndexedOnFrame = new AvatarExpression[NbFrames];
            }
            for (var f = 0; f < NbFrames; f++)
            {
                avatarAnimation.CurrentPosition = AvatarAnimationPrecomputed.Position(f, NbFrames, length, special);
                if (computeExpressions)
                {
                    expressionsIndexedOnFrame[f] = avatarAnimation.Expression;
                }
                // ToList gives each frame its own list of Matrix values, so later positions do not
                // overwrite earlier frames.
                transformsIndexedOnFrame[f] = avatarAnimation.BoneTransforms.ToList();
            }
        }

        private static TimeSpan Position(int frame, int nbFrames, double length, Special special)
        {
            double val;
            switch (special)
            {
                case Special.None:
                    // Spreads frames evenly over the clip: frame 30 of 60 in a 2 s clip sits at 1
                    // s.
                    return TimeSpan.FromSeconds(frame / (float)nbFrames * length);
                case Special.ArmsBentDoingThingsWithHands:
                    // One sine cycle per loop, scaled to ±0.02 s around 2.876 s: frame 0 gives
                    // 2.876, a quarter of the way gives 2.896, three quarters gives 2.856, so the
                    // pose swings and comes back with no jump at the wrap.
                    val = ((double)frame / nbFrames);
                    val *= (float)(2 * Math.PI);
                    val = Math.Sin(val);
                    val *= 2d / 100;
                    return TimeSpan.FromSeconds(2.876 + val);
                default:
                    throw new NotSupportedException();
            }
        }

        public static bool BoneInRange(int boneIndex, SpacialRange range)
        {
            const int shoulder = 20;
            switch (range)
            {
                case SpacialRange.All:
                    return true;
                case SpacialRange.OnlyArms:
                    // Arms are every bone from index 20 up plus bones 16 and 12; AllButArms is the
                    // exact complement, so bone 13 falls in AllButArms and bone 21 in OnlyArms.
                    return boneIndex >= shoulder || boneIndex == 16 || boneIndex == 12;
                case SpacialRange.AllButArms:
                    return !AvatarAnimationPrecomputed.BoneInRange(boneIndex, SpacialRange.OnlyArms);
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
