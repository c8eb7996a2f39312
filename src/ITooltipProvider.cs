namespace InternetCafeIdle
{
    /// <summary>
    /// A component that gives a TooltipTriggerView on the same GameObject its tooltip content at
    /// show time, in place of the trigger's fixed title and body.
    /// </summary>
    public interface ITooltipProvider
    {
        string GetTooltipTitle();

        string GetTooltipBody();
    }
}
