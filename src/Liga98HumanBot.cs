/*
 * Drive fills one tick of Liga98Input for the match's controlled player, and leaves it empty when
 * no side is human. It branches on phase and ball ownership: a restart touch, charging and then
 * releasing a shot, a pass under pressure, or chasing the ball. The shot charge and the previous
 * tick's Pass and Shoot carry over between calls. Every return path goes through Finish to record
 * them. Random choices come from the bot's own seeded generator, so the same seed and match give
 * the same presses.
 */
using System;

namespace InternetCafeIdle
{
    // Plays through the same input path as a human. Seeded, so a demo is
    // the same game every time.
    public sealed class Liga98HumanBot
    {
        Liga98Rng rng;
        int shootHold;
        int shootTarget;
        bool lastPass;
        bool lastShoot;

        public Liga98HumanBot(ulong seed)
        {
            // Xoring a constant into the seed gives a different stream from a Liga98Rng built on
            // the bare seed. rng is a struct field, so each call advances it in place.
            rng = new Liga98Rng(seed ^ 0x51A7C0DEul);
        }

        public void Drive(Liga98Match m, out Liga98Input input)
        {
            input = new Liga98Input();
            int me = m.ControlledPlayer;
            if (m.HumanTeam < 0 || me < 0) { Finish(ref input); return; }
            Liga98Player p = m.Players[me];
            int dir = m.AttackDir(p.Team);

            if (m.Phase == Liga98Phase.Restart)
            {
                if (m.RestartTaker == me && !m.RestartTaking && m.RestartTicks >= 45)
                {
                    // Touch it forward.
                    input.MoveX = dir;
                    // Pass flips every tick while the taker waits, so each press is followed by a
                    // release.
                    input.Pass = !lastPass;
                }
                Finish(ref input);
                return;
            }
            if (m.Phase != Liga98Phase.Live) { shootHold = 0; Finish(ref input); return; }

            if (m.BallState == Liga98BallState.Owned && m.BallOwner == me)
            {
                float gx = m.GoalX(p.Team), gz = 0f;
                float dx = gx - p.X, dz = gz - p.Z;
                float dist = Liga98Match.Dist(p.X, p.Z, gx, gz);
                // Clamping keeps the unit-vector division finite when the player stands on the
                // goal point.
                if (dist < 0.01f) dist = 0.01f;
                float nx = dx / dist, nz = dz / dist;
                input.MoveX = nx; input.MoveZ = nz;

                if (shootHold > 0)
                {
                    shootHold++;
                    input.Sprint = true;
                    // Keep charging until the target is reached, unless an
                    // opponent or the keeper closes in.
                    Liga98Player k = m.Keeper(1 - p.Team);
                    bool good = shootHold >= shootTarget;
                    input.Shoot = !good && m.NearestOpponentDist(p.Team, p.X, p.Z, false) > 1.6f
                        && Liga98Match.Dist(p.X, p.Z, k.X, k.Z) > 4f;
                    if (!input.Shoot)
                    {
                        // Release aimed away from the keeper's side.
                        input.MoveZ = Math.Abs(k.Z) > 0.3f ? -Math.Sign(k.Z) : (rng.Next() < 0.5f ? -1f : 1f);
                        shootHold = 0;
                    }
                    Finish(ref input);
                    return;
                }

                bool inRange = dist < 18f;
                bool pressured = m.NearestOpponentDist(p.Team, p.X, p.Z, false) < 3f;
                if ((inRange || (dist < 25f && pressured)) && !lastShoot)
                {
                    shootHold = 1;
                    // Holds the charge for 12 to 29 ticks before release, unless pressure cuts it
                    // short.
                    shootTarget = rng.Range(12, 30);
                    input.Shoot = true;
                    input.Sprint = true;
                }
                else if ((m.NearestOpponentDist(p.Team, p.X, p.Z, false) < 2.5f || p.HoldTicks > 100) && !lastPass)
                {
                    input.MoveX = dir;
                    // Nudges the pass towards Z = 0 by 0.4. At Z exactly 0, Sign gives 0 and the
                    // pass goes straight along dir.
                    input.MoveZ = -Math.Sign(p.Z) * 0.4f;
                    input.Pass = true;
                }
                else input.Sprint = p.Stamina > 0.5f;
                Finish(ref input);
                return;
            }

            // Going for the ball.
            shootHold = 0;
            float tx = m.BallX, tz = m.BallZ;
            float dxx = tx - p.X, dzz = tz - p.Z;
            float d = (float)Math.Sqrt(dxx * dxx + dzz * dzz);
            // Inside 0.3 m the move stays zero, which avoids dividing by a near-zero distance.
            if (d > 0.3f) { input.MoveX = dxx / d; input.MoveZ = dzz / d; }
            input.Sprint = d > 6f && p.Stamina > 0.3f;

            // A defender who has got there goes for it now and then.
            if (m.BallState == Liga98BallState.Owned && m.Players[m.BallOwner].Team != p.Team && d < 1.4f
                && !lastShoot && rng.Next() < 0.15f)
                input.Shoot = true;
            // Now and then: a teammate with the ball well nearer him than
            // you are.
            else if (!lastPass && rng.Next() < 0.03f)
            {
                Liga98Player tm = m.NearestOutfield(p.Team, m.BallX, m.BallZ, -1);
                if (tm != null && tm.Index != me
                    && Liga98Match.Dist(tm.X, tm.Z, m.BallX, m.BallZ) + 10f < d)
                    input.Pass = true;
            }
            Finish(ref input);
        }

        void Finish(ref Liga98Input input)
        {
            lastPass = input.Pass;
            lastShoot = input.Shoot;
        }
    }
}
