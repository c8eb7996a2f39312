using System;

namespace InternetCafeIdle {
  /// <summary>
  /// The three enemy kinds in the world: their models and animation poses,
  /// drawing the enemy actors on the sim's actor list and the enemy
  /// projectiles.
  /// </summary>
  public sealed class PartWayEnemyArt {
    /// <summary>Ticks the sample shows its pain pose after a hit.</summary>
    public const int SampleHitTicks = 10;

    public readonly PartWayEnemyModel[] Models;
    public readonly Shooter98Texture[] Glob = new Shooter98Texture[2];
    public readonly Shooter98Texture[] ArcFx = new Shooter98Texture[2];

    public PartWayEnemyArt(PartWayPalette pal) {
      // The order must match PartWayBrains.Table, since ModelOfKind indexes this array by the
      // row's Enemy.
      Models = new[] { PartWayEnemyHillThing.Create(pal), PartWayEnemyPatroller.Create(pal), PartWayEnemySample.Create(pal) };
      // Two-frame sprites for the glob and the arc, cycling in flight.
      Glob[0] = pal.Tex(new[] {
        "..fdd...", ".fdEDd..", "fdECCDd.", "fECBCDdf",
        "dDCCDDdf", ".dDDDdf.", "..fddf..", "...ff...",
      });
      Glob[1] = pal.Tex(new[] {
        "...fdd..", "..dDEdf.", ".dDCCEd.", "fdDCBCDf",
        "fdDCCDd.", ".fdDDdf.", "..fddf..", "........",
      });
      ArcFx[0] = pal.Tex(new[] {
        "....Y...........", "...YZY.......X..", "..Y..ZY.....XY..", ".X....YZ...YZ...",
        "X......YZ.YZ....", "........ZZY.....", ".........Y......", "................",
      });
      ArcFx[1] = pal.Tex(new[] {
        "................", "......X......Y..", ".....YZY....YZ..", "X...Y..ZY..Z.Y..",
        ".YZY....YZZ...X.", "..X......Y......", "................", "................",
      });
    }

    public PartWayEnemyModel ModelOfKind(int kind) {
      PartWayEnemyStats s = PartWayBrains.StatsOfKind(kind);
      return s != null ? Models[s.Enemy] : null;
    }

    /// <summary>The actor's current clip pose: death wins; the sample plays
    /// its attack clip through charge, volley and rest and a short pain after
    /// a hit; the others play their attack, pain or walk clip by state.</summary>
    public Shooter98Pose PoseFor(Shooter98Sim sim, Shooter98Actor a, int poseTick, out PartWayEnemyAnim anim, out int clipTick) {
      PartWayEnemyModel m = ModelOfKind(a.Kind);
      anim = PartWayEnemyAnim.Idle;
      // Each actor index shifts the loop by 7 ticks, so neighbours don't move in step.
      clipTick = poseTick + a.Index * 7;   // one shared idle loop staggered per actor
      if (m == null) return null;
      // int.MaxValue marks "never damaged". It keeps the pain check false and is swapped for a
      // fixed age before any clip lookup.
      int age = a.LastDamageTick >= 0 ? sim.Tick - a.LastDamageTick : int.MaxValue;
      if (!a.Alive) {
        anim = PartWayEnemyAnim.Death;
        // With no damage record the death clip plays as if 1000 ticks had passed.
        clipTick = PartWayEnemyRig.PoseTicks(age == int.MaxValue ? 1000 : age);
      } else if (a.Kind == PartWayBrains.KindSample) {
        int att = PartWayBrains.SampleAttackElapsed(sim, a);
        int at = att >= 0 ? PartWayEnemyRig.PoseTicks(att) : -1;
        // The attack clip runs only while its length lasts. After that the sample shows pain
        // within SampleHitTicks of a hit, otherwise idle.
        if (at >= 0 && at < m.Clip(PartWayEnemyAnim.Attack).TickCount) {
          anim = PartWayEnemyAnim.Attack;
          clipTick = at;
        } else if (age < SampleHitTicks) {
          anim = PartWayEnemyAnim.Pain;
          clipTick = PartWayEnemyRig.PoseTicks(age);
        }
      } else if (a.AiState == 3) {
        // The attack state's clip from its first tick, unclamped.
        anim = PartWayEnemyAnim.Attack;
        clipTick = PartWayEnemyRig.PoseTicks(PartWayBrains.AttackElapsed(sim, a));
      } else if (a.AiState == 4) {
        anim = PartWayEnemyAnim.Pain;
        // A pain state with no damage record starts the clip from 0.
        clipTick = PartWayEnemyRig.PoseTicks(age == int.MaxValue ? 0 : age);
      } else if (a.Input.Forward != 0 || a.Input.Strafe != 0) {
        anim = PartWayEnemyAnim.Walk;
        clipTick = poseTick;
      }
      return m.Clip(anim).PoseAtTick(clipTick);
    }

    public bool DrawActor(Shooter98Renderer r, Shooter98Level level, Shooter98Sim sim, Shooter98Actor a, int poseTick) {
      if (!a.Active) return false;
      Shooter98Pose pose = PoseFor(sim, a, poseTick, out _, out _);
      if (pose == null) return false;
      r.DrawModel(ModelOfKind(a.Kind).Model, pose, Shooter98Xform.FromPositionYaw(a.X, a.Y, a.Z, a.Yaw),
          level.LightAt(a.X, a.Z, 0), 0);
      return true;
    }

    public void DrawActors(Shooter98Renderer r, Shooter98Level level, Shooter98Sim sim, int poseTick) {
      Shooter98Actor[] actors = sim.Actors;
      for (int i = 0; i < actors.Length; i++) {
        if (actors[i].Active && !actors[i].Has(1)) DrawActor(r, level, sim, actors[i], poseTick);
      }
    }

    /// <summary>The frame overload: renderer, level, sim and pose tick taken
    /// from the frame.</summary>
    public void DrawActors(Shooter98GameFrame f) {
      DrawActors(f.Renderer, f.World.Level, f.World.Sim, f.PoseTick);
    }

    /// <summary>The glob and arc projectiles as billboards, lit by the level
    /// at their position.</summary>
    public void DrawProjectiles(Shooter98Renderer r, Shooter98Level level, Shooter98Sim sim, int poseTick) {
      Shooter98Projectile[] ps = sim.Projectiles;
      for (int i = 0; i < ps.Length; i++) {
        ref Shooter98Projectile p = ref ps[i];
        if (!p.Active) continue;
        switch (p.Weapon) {
          case PartWayBrains.Hill:
            // (poseTick + i) & 1 alternates the two frames every tick, offset by slot so
            // neighbouring shots differ. The Y offset is half the 0.34 height, which centres the
            // sprite on the shot.
            r.DrawEffectBillboard(Glob[(poseTick + i) & 1], p.X, p.Y - 0.17f, p.Z, 0.34f, 0.34f,
                level.LightAt(p.X, p.Z, 0), 0, ((poseTick >> 1) & 1) != 0, true);
            break;
          case PartWayBrains.Arc:
            // Here too the offset is half the height: 0.25 of 0.5. The flip toggles every two
            // ticks, like the glob's.
            r.DrawEffectBillboard(ArcFx[(poseTick + i) & 1], p.X, p.Y - 0.25f, p.Z, 1.0f, 0.5f,
                level.LightAt(p.X, p.Z, 0), 2, (poseTick & 2) != 0, true);
            break;
        }
      }
    }

    /// <summary>The frame overload.</summary>
    public void DrawProjectiles(Shooter98GameFrame f) {
      DrawProjectiles(f.Renderer, f.World.Level, f.World.Sim, f.PoseTick);
    }
  }
}
