namespace InternetCafeIdle
{
    /// <summary>
    /// A machine's clips, in the order of CoreMachineDef.Clips. Wreck names the Destroyed clip,
    /// whose last pose is the wreck left on the floor.
    /// </summary>
    public enum CoreMachineAnim
    {
        Idle,
        Move,
        Notice,
        Fire,
        Hit,
        Destroyed,
        Wreck = Destroyed,
    }

    /// <summary>
    /// What the goal chamber shows: shut, the opening and closing of its shutters, the open sweep
    /// with its shots and flinches, and its destruction.
    /// </summary>
    public enum CoreChamberAnim
    {
        Shut,
        Opening,
        Open,
        Fire,
        Hit,
        Closing,
        Destroyed,
    }

    /// <summary>
    /// A mission mover's kind. Door is 0, so a mover left at its default is a door.
    /// </summary>
    public enum CoreMoverKind
    {
        Door,
        Lift,
    }

    /// <summary>
    /// The player's weapons by their ids in CoreWeaponTable, which weapon pickups carry as Arg.
    /// CoreBolt is the launcher.
    /// </summary>
    public enum CoreWeapon
    {
        Pistol = CoreWeaponTable.Pistol,
        Shotgun = CoreWeaponTable.Shotgun,
        CoreBolt = CoreWeaponTable.Launcher,
    }
}
