/*
 * Names the eight genres a licence game can belong to.
 */
namespace InternetCafeIdle
{
    public enum LicenceGenre
    {
        Web,
        Chat,
        Arcade,
        Strategy,
        Racing,
        Sports,
        Fighting,
        LanShooter,
    }
}
