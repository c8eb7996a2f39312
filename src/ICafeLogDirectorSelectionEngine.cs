namespace InternetCafeIdle
{
    /// <summary>Turns one scheduled candidate into a final message descriptor, or refuses it.</summary>
    public interface ICafeLogDirectorSelectionEngine
    {
        bool TrySelect(CafeLogDirectorSelectionRequest request, out CafeLogMessageDescriptor descriptor);
    }
}
