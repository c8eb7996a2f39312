namespace InternetCafeIdle
{
    /// <summary>The round rules a FatalFightSim defers to: a veto on throws and a hook after each step.</summary>
    public interface IFatalFightSimRules
    {
        bool AllowThrow(FatalFightSim sim, int thrower);

        void AfterStep(FatalFightSim sim);
    }
}
