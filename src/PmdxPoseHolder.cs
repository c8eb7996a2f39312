namespace InternetCafeIdle
{
    /// <summary>
    /// A marker the machine builders call where a pose is built but not held: it does nothing.
    /// </summary>
    public static class PmdxPoseHolder
    {
        public static void Unused()
        {
        }
    }
}
