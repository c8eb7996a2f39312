namespace InternetCafeIdle
{
    /// <summary>
    /// One tic of a first-person weapon: the model pose, the offsets from the rest placement
    /// (Back pulls toward the camera, Up lifts), pitch and roll in degrees, and the flash frame
    /// index, or -1 for none.
    /// </summary>
    public struct CoreWeaponFrame
    {
        public Shooter98Pose Pose;
        public float Back;
        public float Up;
        public float Pitch;
        public float Roll;
        public int Flash;
    }
}
