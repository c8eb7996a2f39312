/*
 * Plain data record of one enemy's numbers: health, body and eye sizes, speed, corpse shape,
 * weapon, windup and a final-target flag, with no behaviour of its own.
 */
namespace InternetCafeIdle
{
    public sealed class PartWayEnemyStats
    {
        public int Enemy;
        public int Kind;
        public string Id;
        public int Health;
        public float Radius;
        public float Height;
        public float EyeHeight;
        public float Speed;
        public float CorpseRadius;
        public float CorpseShift;
        public float CorpseHeight;
        public int Weapon;
        public int Windup;
        public bool FinalTarget;
    }
}
