namespace InternetCafeIdle
{
    /// <summary>
    /// Receives the store items whose price crossed the affordability boundary after a money
    /// change, as reported by PCStorePriceStyle.
    /// </summary>
    public interface IPriceAffordabilityListener
    {
        void OnPriceAffordabilityChanged(int itemIndex, bool affordable);
    }
}
