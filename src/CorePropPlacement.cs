namespace InternetCafeIdle
{
    /// <summary>
    /// A prop placed in the world: its kind, position in world units (Y is the height it stands
    /// at), facing in radians, and whether it burns.
    /// </summary>
    public struct CorePropPlacement
    {
        public CorePropKind Kind;
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public bool Burning;
    }
}
