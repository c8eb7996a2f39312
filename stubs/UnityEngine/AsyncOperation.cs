// Stand-in for the Unity engine: asynchronous operations (not Unity itself; see README).
namespace UnityEngine
{
    /// <summary>An operation the stand-in finishes at once.</summary>
    public class AsyncOperation
    {
    }
}
