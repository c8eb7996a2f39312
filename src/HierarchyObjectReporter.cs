/*
 * Declares an empty Unity component, allowed once per GameObject, under Tools.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
[AddComponentMenu("Tools/Hierarchy Object Reporter")]
public sealed class HierarchyObjectReporter : MonoBehaviour {
    public HierarchyObjectReporter() {
    }
}
