namespace InternetCafeIdle
{
    public static partial class CafeLogMessageCatalog
    {
    }
}
