namespace InternetCafeIdle
{
    public interface IComponentTraitRandomSource
    {
        /// <summary>
        /// A value in [0, 1).
        /// </summary>
        float Next01();
    }
}
