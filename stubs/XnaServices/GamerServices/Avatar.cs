// Stand-in for XNA 4.0's Xbox avatar types in Microsoft.Xna.Framework.GamerServices
// (AvatarDescription, AvatarRenderer, AvatarAnimation and their enums). Avatars are a renderer
// that this machine lacks: descriptions are valid with a height, animations stand in their bind
// pose, and a renderer never becomes Ready and draws nothing.
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum AvatarRendererState { Ready, Unavailable }

    public enum AvatarAnimationPreset { Clap, MaleIdleLookAround }

    public struct AvatarExpression { }

    public sealed class AvatarDescription
    {
        static readonly Random random = new Random();

        AvatarDescription(float height)
        {
            Height = height;
        }

        public bool IsValid { get { return true; } }
        /// <summary>Height in metres.</summary>
        public float Height { get; private set; }

        public static AvatarDescription CreateRandom()
        {
            lock (random) return new AvatarDescription(1.5f + (float)random.NextDouble() * 0.4f);
        }

        /// <summary>Completes on a later GamerServicesDispatcher.Update; the same gamertag gives the same avatar.</summary>
        public static IAsyncResult BeginGetFromGamer(Gamer gamer, AsyncCallback callback, object asyncState)
        {
            if (gamer == null) throw new ArgumentNullException("gamer");
            string tag = gamer.Gamertag ?? string.Empty;
            return GamerServicesDispatcher.Post(() =>
            {
                int hash = 0;
                foreach (char c in tag) hash = hash * 31 + c;
                return new AvatarDescription(1.5f + (hash & 0xff) / 255f * 0.4f);
            }, callback, asyncState);
        }

        public static AvatarDescription EndGetFromGamer(IAsyncResult result)
        {
            return (AvatarDescription)GamerServicesDispatcher.End(result);
        }
    }

    /// <summary>Draws nothing: its State stays Unavailable.</summary>
    public sealed class AvatarRenderer
    {
        public AvatarRenderer(AvatarDescription avatarDescription, bool useLoadingEffect)
        {
            if (avatarDescription == null) throw new ArgumentNullException("avatarDescription");
        }

        public AvatarRendererState State { get { return AvatarRendererState.Unavailable; } }
        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 LightColor { get; set; }
        public Vector3 LightDirection { get; set; }

        public void Draw(IList<Matrix> bones, AvatarExpression expression) { }
    }

    /// <summary>An animation that holds every bone of the avatar skeleton (71) in its bind pose.</summary>
    public sealed class AvatarAnimation
    {
        const int BoneCount = 71;
        static readonly ReadOnlyCollection<Matrix> bindPose = Array.AsReadOnly(BindPose());

        static Matrix[] BindPose()
        {
            var m = new Matrix[BoneCount];
            for (int i = 0; i < BoneCount; i++) m[i] = Matrix.Identity;
            return m;
        }

        public AvatarAnimation(AvatarAnimationPreset animationPreset)
        {
            Length = TimeSpan.FromSeconds(animationPreset == AvatarAnimationPreset.Clap ? 2 : 8);
        }

        public TimeSpan Length { get; private set; }
        public TimeSpan CurrentPosition { get; set; }
        public AvatarExpression Expression { get { return new AvatarExpression(); } }
        public ReadOnlyCollection<Matrix> BoneTransforms { get { return bindPose; } }
    }
}
