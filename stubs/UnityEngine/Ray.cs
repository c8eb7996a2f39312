// Stand-in for the Unity engine: rays (not Unity itself; see README).
namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        // Made by the stand-in (cameras); the game only reads points off rays.
        internal Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        internal Vector3 origin
        {
            get => m_Origin;
            set => m_Origin = value;
        }

        internal Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;
    }
}
