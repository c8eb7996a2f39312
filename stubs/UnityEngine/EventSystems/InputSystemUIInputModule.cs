// Stand-in for the Unity engine: the input system's UI module (not Unity itself; see README).
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Present so the namespace exists for the files that import it. It reads no input: the host
    /// delivers pointer events to the handlers itself.
    /// </summary>
    public class InputSystemUIInputModule : UIBehaviour
    {
    }
}
