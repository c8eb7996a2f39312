namespace InternetCafeIdle
{
    /// <summary>
    /// A machine placed on the streets level: its stats id, its position in world units and its
    /// facing in radians.
    /// </summary>
    public struct CoreMachineSpawn
    {
        public string Id;
        public float X;
        public float Z;
        public float Yaw;
    }
}
