using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Turns the running match into the scene the renderer draws, once per displayed frame: each
    /// court player's clip posed through his own 15 Hz animator, the ball in the hands, on the
    /// dribble or where the simulation has it, the broadcast camera following the ball, the nets
    /// after a basket, the crowd and the score bug.
    /// </summary>
    public sealed class Dunk98MatchPresenter
    {
        /// <summary>How long a made basket swings the net, and keeps the crowd on its feet.</summary>
        private const float NetSeconds = 0.45f;
        private const float CheerSeconds = 2.5f;

        public readonly Dunk98Scene Scene = new Dunk98Scene();
        public readonly Color32 HomeTrim;

        private readonly Dunk98BroadcastCamera camera = new Dunk98BroadcastCamera();
        private readonly Dunk98Animator[] animators = new Dunk98Animator[Dunk98Scene.MaxPlayers];
        private readonly Dunk98Skeleton scratch = new Dunk98Skeleton();
        private float time;
        private bool cameraPlaced;

        public Dunk98MatchPresenter(Dunk98Match match)
        {
            Dunk98ScoreBugState bug = Scene.ScoreBug;
            for (int team = 0; team < 2; team++)
            {
                Dunk98TeamDef def = match.Teams[team];
                Dunk98Kit kit = KitFor(def, team == 1);
                if (team == 0)
                {
                    HomeTrim = kit.Trim;
                    bug.HomeAbbreviation = def.Abbreviation;
                    bug.HomeColor = kit.Jersey;
                    bug.HomeText = kit.Trim;
                }
                else
                {
                    bug.AwayAbbreviation = def.Abbreviation;
                    bug.AwayColor = kit.Jersey;
                    bug.AwayText = kit.Trim;
                }
            }

            Scene.PlayerCount = Math.Min(match.Players.Length, Dunk98Scene.MaxPlayers);
            for (int i = 0; i < Scene.PlayerCount; i++)
            {
                Dunk98SimPlayer p = match.Players[i];
                Dunk98PlayerDef def = p.Def;
                Scene.Players[i].Model = new Dunk98PlayerModel(KitFor(match.Teams[p.Team], p.Team == 1),
                    Rgb(def.Skin), Rgb(def.Hair), def.Number, def.Scale, def.HairStyle);
                // Staggered tick edges keep the six players from snapping to new poses together.
                animators[i] = new Dunk98Animator(i * 0.37f % 1f);
            }
            Scene.ShowScoreBug = true;
        }

        /// <summary>Every motion plays the clip of the same name.</summary>
        public static Dunk98ClipId ClipFor(Dunk98Motion motion)
        {
            return (Dunk98ClipId)(int)motion;
        }

        /// <summary>0xRRGGBB as an opaque colour.</summary>
        public static Color32 Rgb(int rgb)
        {
            return Dunk98Texture.Rgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        /// <summary>A team's kit: at home the jersey colour with trim, away the colours swapped.</summary>
        public static Dunk98Kit KitFor(Dunk98TeamDef team, bool away)
        {
            Color32 jersey = Rgb(away ? team.Trim : team.Jersey);
            Color32 trim = Rgb(away ? team.Jersey : team.Trim);
            return new Dunk98Kit
            {
                Jersey = jersey,
                Trim = trim,
                Shorts = jersey,
                ShortsTrim = trim,
                Socks = Dunk98Texture.Rgb(236, 236, 228),
                Shoes = trim,
                Soles = Dunk98Texture.Rgb(244, 244, 240),
            };
        }

        /// <summary>
        /// The timing table as the clip library plays it: each motion's length, loop and speed
        /// from its clip; a jumping clip's lift-off and touch-down as TakeOff and Land; a
        /// dribbling clip's ball events. Ball offsets, body depths and travel keep the baked table.
        /// </summary>
        public static Dunk98ActionTimings TimingsFromClips()
        {
            Dunk98ActionTimings timings = Dunk98ActionTimings.CreateDefault();
            for (int m = 0; m < Dunk98ActionTimings.MotionCount; m++)
            {
                Dunk98Motion motion = (Dunk98Motion)m;
                Dunk98Clip clip = Dunk98Clips.Get(ClipFor(motion));
                timings.Duration[m] = clip.Duration;
                timings.Loop[m] = clip.Loop;
                timings.Speed[m] = clip.Speed;
                if (clip.JumpHeight > 0f)
                {
                    timings.SetEvent(motion, Dunk98ActionEvent.TakeOff, clip.EventTime(Dunk98ClipEvent.Release));
                    timings.SetEvent(motion, Dunk98ActionEvent.Land, clip.EventTime(Dunk98ClipEvent.GripTouch));
                }
                else if (clip.HasEvent(Dunk98ClipEvent.Bounce))
                {
                    timings.SetEvent(motion, Dunk98ActionEvent.Release, clip.EventTime(Dunk98ClipEvent.Release));
                    timings.SetEvent(motion, Dunk98ActionEvent.Bounce, clip.EventTime(Dunk98ClipEvent.Bounce));
                    timings.SetEvent(motion, Dunk98ActionEvent.Hit, clip.EventTime(Dunk98ClipEvent.Hit));
                }
            }
            return timings;
        }

        public void Present(Dunk98Match match, float dt)
        {
            time += dt;
            Dunk98Vec3 ball = match.BallPosition;
            for (int i = 0; i < Scene.PlayerCount; i++)
            {
                Dunk98SimPlayer p = match.Players[i];
                Dunk98PlayerState state = Scene.Players[i];
                Dunk98Clip clip = Dunk98Clips.Get(ClipFor(p.Motion));
                Dunk98Vec3 root = new Dunk98Vec3(p.X, 0f, p.Z);
                state.Position = root;
                state.Yaw = p.Yaw;
                state.Pose = animators[i].Update(time, clip, p.MotionTime, root, p.Yaw, p.Scale, p.Mirror);
                state.Marker = p.Controlled && p.Team == match.HumanTeam;

                if (match.BallState != Dunk98BallState.Held || match.BallHolder != i)
                {
                    continue;
                }
                // The holder's skeleton is solved here to find his hands; the renderer solves it
                // again from the same pose.
                state.Skeleton.Solve(state.Pose, root, p.Yaw, p.Scale);
                ball = clip.HasEvent(Dunk98ClipEvent.Bounce)
                    ? Dunk98Ball.DribblePosition(clip, p.MotionTime, state.Skeleton, root, p.Yaw, p.GaitSpeed, p.Scale, scratch, animators[i])
                    : Dunk98Ball.HoldPosition(state.Skeleton, clip.HoldAt(p.MotionTime));
            }

            Scene.Ball = ball;
            Scene.BallVisible = true;
            if (match.BallState == Dunk98BallState.Flight || match.BallState == Dunk98BallState.Loose)
            {
                Scene.BallSpin += dt * 540f;
            }

            if (!cameraPlaced)
            {
                camera.Snap(ball);
                cameraPlaced = true;
            }
            else
            {
                camera.Follow(ball, dt);
            }
            Scene.CameraEye = camera.Eye;
            Scene.CameraTarget = camera.Target;
            Scene.CameraFieldOfView = camera.FieldOfView;

            // A basket swings its net through the two later frames; the crowd bobs faster for a
            // while after it.
            float sinceMade = match.LastMadeSide != 0 ? match.Time - match.LastMadeTime : float.MaxValue;
            int netFrame = sinceMade < NetSeconds ? 1 + Math.Min(1, (int)(sinceMade / (NetSeconds * 0.5f))) : 0;
            Scene.NetFrameLeft = match.LastMadeSide < 0 ? netFrame : 0;
            Scene.NetFrameRight = match.LastMadeSide > 0 ? netFrame : 0;
            Scene.CrowdFrame = (int)(time * (sinceMade < CheerSeconds ? 8f : 2f)) & 1;

            Dunk98ScoreBugState bug = Scene.ScoreBug;
            bug.HomeScore = match.Score[0];
            bug.AwayScore = match.Score[1];
            bug.ClockSeconds = (int)Math.Ceiling(match.GameClock);
            bug.Period = match.Period;
            bug.ShotClock = (int)Math.Ceiling(match.ShotClock);
            bug.Possession = match.BallState == Dunk98BallState.Held && match.BallHolder >= 0
                ? match.Players[match.BallHolder].Team : -1;
        }
    }
}
