namespace InternetCafeIdle
{
    /// <summary>Gives a seated customer a stable speaker identity.</summary>
    public interface ICafeLogDirectorSpeakerAssignmentService
    {
        bool TryAssign(int customerId, int slotIndex, out CafeLogSpeakerAssignment assignment);
    }
}
