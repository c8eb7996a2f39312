namespace InternetCafeIdle
{
    /// <summary>
    /// A fighter as authored: its id, the name the HUD shows, its model and one clip per move.
    /// </summary>
    public sealed class FatalFightFighterDef
    {
        public readonly string Id;
        public readonly string DisplayName;
        public readonly FatalFightModel Model;
        /// <summary>Indexed by (int)FatalFightMove; null where the fighter has no clip.</summary>
        public readonly FatalFightClip[] Clips = new FatalFightClip[(int)FatalFightMove.Count];

        public FatalFightFighterDef(string id, string displayName, FatalFightModel model)
        {
            Id = id;
            DisplayName = displayName;
            Model = model;
        }

        /// <summary>A fighter of its own id and name in another's model and clips.</summary>
        public static FatalFightFighterDef Wearing(string id, string displayName, FatalFightFighterDef source)
        {
            var def = new FatalFightFighterDef(id, displayName, source.Model);
            for (int i = 0; i < (int)FatalFightMove.Count; i++) def.Clips[i] = source.Clips[i];
            return def;
        }

        public FatalFightBody Body => Model.Body;

        public bool Has(FatalFightMove move)
        {
            return Clips[(int)move] != null;
        }

        public FatalFightClip Clip(FatalFightMove move)
        {
            return Clips[(int)move];
        }

        public void Set(FatalFightMove move, FatalFightClip clip)
        {
            Clips[(int)move] = clip;
        }
    }
}
