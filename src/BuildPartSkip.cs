/*
 * Holds a component definition together with the install failure reason it was skipped for; both
 * are fixed at construction.
 */
namespace InternetCafeIdle
{
    public sealed class BuildPartSkip
    {
        public PcComponentDefinition Component { get; }
        public PcComponentInstallFailureReason FailureReason { get; }

        public BuildPartSkip(PcComponentDefinition component, PcComponentInstallFailureReason failureReason)
        {
            Component = component;
            FailureReason = failureReason;
        }
    }
}
