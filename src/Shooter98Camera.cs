namespace InternetCafeIdle
{
    /// <summary>
    /// The Shooter98 view: eye position in metres, yaw in radians from +Z toward +X, and the
    /// focal length in pixels the renderer hands its raster.
    /// </summary>
    public sealed class Shooter98Camera
    {
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public float Focal = 160f;

        /// <summary>The unit view direction on the ground plane: (sin Yaw, cos Yaw).</summary>
        public float ForwardX => (float)System.Math.Sin(Yaw);
        public float ForwardZ => (float)System.Math.Cos(Yaw);

        public void Set(float x, float y, float z, float yaw)
        {
            X = x;
            Y = y;
            Z = z;
            Yaw = yaw;
        }
    }
}
