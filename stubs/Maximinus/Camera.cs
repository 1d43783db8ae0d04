// Stand-in for the engine's camera (Maximinus.Camera3D.Setup and the camera that
// MaximinusGame.Instance.Camera gives) and its debug free camera Maximinus.QuakeCam.
using Microsoft.Xna.Framework;

namespace Maximinus.Camera3D
{
    public class Setup
    {
        public readonly float FovDefault, FovMaxZoom, AspectRatio, NearPlane, FarPlane;

        public Setup(float fovDefault, float fovMaxZoom, float aspectRatio, float nearPlane, float farPlane)
        {
            FovDefault = fovDefault;
            FovMaxZoom = fovMaxZoom;
            AspectRatio = aspectRatio;
            NearPlane = nearPlane;
            FarPlane = farPlane;
        }
    }

    /// <summary>
    /// Eye, view and projection. ZoomFactor 0..1 blends the field of view from the default to the
    /// maximum zoom. Changed from the main and the level-read threads and read from workers, so
    /// each change builds a new Frustum instead of editing the one being read.
    /// </summary>
    public class Camera
    {
        private readonly Setup setup;
        private readonly object gate = new object();
        private float zoomFactor;

        public Vector3 Pos { get; private set; }
        public Vector3 LookDirection { get; private set; } = Vector3.Forward;
        public Vector3 Up { get; private set; } = Vector3.Up;
        public Matrix View { get; private set; }
        public Matrix Proj { get; private set; }
        public BoundingFrustum Frustum { get; private set; }

        public Camera(Setup setup)
        {
            this.setup = setup;
            Recompute();
        }

        public float ZoomFactor
        {
            get { return zoomFactor; }
            set { lock (gate) { zoomFactor = value; Recompute(); } }
        }

        public void Change(Vector3 newPos, Vector3 newLookDirection)
        {
            Change(newPos, newLookDirection, Up);
        }

        public void Change(Vector3 newPos, Vector3 newLookDirection, Vector3 newUp)
        {
            lock (gate)
            {
                Pos = newPos;
                if (newLookDirection.LengthSquared() > 1e-12f) LookDirection = Vector3.Normalize(newLookDirection);
                if (newUp.LengthSquared() > 1e-12f) Up = Vector3.Normalize(newUp);
                Recompute();
            }
        }

        private void Recompute()
        {
            View = Matrix.CreateLookAt(Pos, Pos + LookDirection, Up);
            float fov = MathHelper.Lerp(setup.FovDefault, setup.FovMaxZoom, MathHelper.Clamp(zoomFactor, 0f, 1f));
            Proj = Matrix.CreatePerspectiveFieldOfView(fov, setup.AspectRatio, setup.NearPlane, setup.FarPlane);
            Frustum = new BoundingFrustum(View * Proj);
        }
    }
}

namespace Maximinus
{
    /// <summary>
    /// Debug free camera. The game creates it and disables it at once, and nothing enables it, so
    /// it never takes over the camera here.
    /// </summary>
    public class QuakeCam
    {
        public static QuakeCam Instance { get; private set; }
        public static bool Enabled { get; private set; }

        public QuakeCam(float fov, float nearPlane, float farPlane, float moveSpeed, float turnSpeed, bool b6)
        {
            Instance = this;
        }

        public void Disable()
        {
            Enabled = false;
        }
    }
}
