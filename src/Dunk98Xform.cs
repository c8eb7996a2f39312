namespace InternetCafeIdle
{
    /// <summary>
    /// A rigid transform: rotation R, then translation T. Mul composes parent × child, so a
    /// child's local transform lands in the parent's space.
    /// </summary>
    public struct Dunk98Xform
    {
        public Dunk98Mat3 R;
        public Dunk98Vec3 T;

        public static readonly Dunk98Xform Identity = new Dunk98Xform(Dunk98Mat3.Identity, Dunk98Vec3.Zero);

        public Dunk98Xform(Dunk98Mat3 r, Dunk98Vec3 t)
        {
            R = r;
            T = t;
        }

        public Dunk98Vec3 Apply(Dunk98Vec3 local)
        {
            return R.Mul(local) + T;
        }

        public Dunk98Xform Mul(Dunk98Xform child)
        {
            return new Dunk98Xform(R.Mul(child.R), Apply(child.T));
        }
    }
}
