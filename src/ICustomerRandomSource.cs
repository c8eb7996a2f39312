namespace InternetCafeIdle
{
    public interface ICustomerRandomSource
    {
        /// <summary>
        /// An int in [minInclusive, maxExclusive); max itself when the range is empty.
        /// </summary>
        int Range(int minInclusive, int maxExclusive);

        /// <summary>
        /// A float in [minInclusive, maxInclusive].
        /// </summary>
        float Range(float minInclusive, float maxInclusive);
    }
}
