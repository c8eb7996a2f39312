/*
 * Holds, as plain public fields, a machine definition, a closing clip and an integer CrownPart.
 */
namespace InternetCafeIdle
{
    public sealed class CoreChamberModel
    {
        public CoreMachineDef Def;
        public Shooter98Clip Closing;
        public int CrownPart;
    }
}
