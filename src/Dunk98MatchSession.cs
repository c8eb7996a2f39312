using UnityEngine;

namespace InternetCafeIdle;

/// <summary>
/// The inner play loop every gameplay mode shares: a fixed-timestep accumulator driving the simulation
/// at 60 Hz, sim events routed to the sound board, and the drawn output (presenter at the display rate,
/// the scene through the renderer). Modes react to the final buzzer and period breaks that Advance reports.
/// </summary>
internal sealed class Dunk98MatchSession
{
    private const int MaxStepsPerAdvance = 64;
    /// <summary>
    /// The accumulator carries any remainder below one step into the next Advance.
    /// </summary>
    private const float Timestep = 1.0f / 60.0f;

    public readonly Dunk98Match Match;
    public readonly Dunk98MatchPresenter Presenter;
    public readonly Dunk98Renderer Renderer;
    public readonly int HumanTeam;

    /// <summary>Seconds of live play so far.</summary>
    public float LiveSeconds { get; private set; }

    private float accumulator;
    private float presentDt;

    /// <summary>Armed at the end of a period; the mode handles the break and clears this.</summary>
    public bool PeriodBreakPending { get; set; }

    public bool FinalReached { get; private set; }

    public Dunk98MatchSession(Dunk98MatchSettings settings, Dunk98ActionTimings timings, int frameWidth)
    {
        Match = new Dunk98Match(settings, timings);
        Presenter = new Dunk98MatchPresenter(Match);
        Renderer = new Dunk98Renderer(Presenter.HomeTrim, frameWidth);
        HumanTeam = settings.HumanTeam;
    }

    /// <summary>One frame of play: simulation steps at the fixed 60 Hz (capped per advance so a hitch
    /// can't spiral; the leftover is then dropped), with every sim event routed through the sound board.
    /// The human's input is read step by step from <paramref name="inputSource"/> (null: the keyboard).
    /// Stops early on an armed period break.</summary>
    public void Advance(float dt, System.Func<Dunk98Match, Dunk98Input> inputSource, Dunk98Keys keys, Dunk98SoundBoard sound)
    {
        accumulator += dt;
        presentDt += dt;
        int steps = 0;
        while (accumulator >= Timestep && steps < MaxStepsPerAdvance)
        {
            accumulator -= Timestep;
            steps++;
            // Once the final buzzer is heard, the human's input is no longer passed to the match,
            // and the last input set is kept.
            if (HumanTeam >= 0 && !FinalReached)
            {
                Dunk98Input pads = inputSource != null
                    ? inputSource(Match)
                    : keys.MatchInput();
                Match.SetInput(HumanTeam, pads);
            }
            Match.Step();
            // Only Live steps count, so stoppages and breaks don't add to LiveSeconds.
            if (Match.Phase == Dunk98MatchPhase.Live) LiveSeconds += Timestep;
            for (int i = 0; i < Match.EventCount; i++)
            {
                Dunk98SimEvent simEvent = Match.GetEvent(i);
                sound?.OnSimEvent(simEvent, HumanTeam);
                if (simEvent.Type == Dunk98SimEventType.FinalBuzzer) FinalReached = true;
                else if (simEvent.Type == Dunk98SimEventType.PeriodEnd && Match.Phase == Dunk98MatchPhase.PeriodBreak) PeriodBreakPending = true;
            }
            TrackDribble(sound);
            if (PeriodBreakPending)
            {
                // The unplayed time is dropped so the break starts cleanly and does not replay
                // after the mode clears the flag.
                accumulator = 0.0f;
                break;
            }
        }
        // Hitting the 64-step cap, about 1.07 s of play, drops the backlog instead of carrying it
        // into later frames.
        if (steps >= MaxStepsPerAdvance) accumulator = 0.0f;
    }

    /// <summary>The dribbler and clip time of the previous step, used to fire the bounce sound when the
    /// clip passes its bounce event.</summary>
    private int dribbleHolder = -1;
    private Dunk98Motion dribbleMotion;
    private float dribblePrevious;

    private void TrackDribble(Dunk98SoundBoard sound)
    {
        // Any interruption resets the tracker, so a bounce only sounds after two consecutive
        // dribbling steps by the same player and motion.
        int holder = Match.BallState == Dunk98BallState.Held ? Match.BallHolder : -1;
        if (holder < 0) { dribbleHolder = -1; return; }
        Dunk98SimPlayer player = Match.Players[holder];
        if (player.Motion != Dunk98Motion.StandDribble && player.Motion != Dunk98Motion.DribbleRun && player.Motion != Dunk98Motion.JogDribble) { dribbleHolder = -1; return; }
        Dunk98Clip clip = Dunk98Clips.Get(Dunk98MatchPresenter.ClipFor(player.Motion));
        float bounce = clip.EventTime(Dunk98ClipEvent.Bounce);
        float now = clip.Wrap(player.MotionTime);
        // The second branch handles a wrapped clip. For example, previous 0.9 and now 0.1 fires
        // for a bounce at 0.05 or at 0.95. A negative bounce time is skipped.
        if (bounce >= 0.0f && holder == dribbleHolder && player.Motion == dribbleMotion && (dribblePrevious <= now ? (dribblePrevious < bounce && now >= bounce) : (dribblePrevious < bounce || now >= bounce)))
        {
            sound?.Dribble();
        }
        dribbleHolder = holder;
        dribbleMotion = player.Motion;
        dribblePrevious = now;
    }

    /// <summary>One drawn frame: the match state machine at the display rate, then the scene through the
    /// renderer.</summary>
    public void Draw()
    {
        Presenter.Present(Match, presentDt);
        // Presenter time is consumed once per drawn frame, however many sim steps ran.
        presentDt = 0.0f;
        Renderer.Render(Presenter.Scene);
        DrawStamina();
    }

    private static readonly Color32 BarFace = Dunk98Texture.Rgb(22, 26, 58);
    private static readonly Color32 BarLight = Dunk98Texture.Rgb(92, 100, 160);
    private static readonly Color32 BarDark = Dunk98Texture.Rgb(6, 6, 18);
    private static readonly Color32 BarWell = Dunk98Texture.Rgb(8, 8, 10);
    private static readonly Color32 StaminaFull = Dunk98Texture.Rgb(252, 214, 64);
    private static readonly Color32 StaminaLow = Dunk98Texture.Rgb(250, 60, 40);

    /// <summary>The human's stamina gauge in the bottom-left corner: the controlled player's number on
    /// his team's colour, and his stamina bar beside it. Hidden during a period break, after the final
    /// horn, and when there is no human team or controlled player.</summary>
    private void DrawStamina()
    {
        int controlled = Match.ControlledPlayer;
        Dunk98MatchPhase phase = Match.Phase;
        if (HumanTeam < 0 || controlled < 0 || phase == Dunk98MatchPhase.PeriodBreak || phase == Dunk98MatchPhase.Final) return;
        Dunk98SimPlayer player = Match.Players[controlled];
        Dunk98Raster raster = Renderer.Raster;
        Dunk98ScoreBugState bug = Presenter.Scene.ScoreBug;
        Color32 touch = player.Team == 0 ? bug.HomeColor : bug.AwayColor;
        Color32 digit = player.Team == 0 ? bug.HomeText : bug.AwayText;
        const int Left = 8;
        const int Top = 221;
        raster.FillRect(Left + 1, Top + 1, 75, 11, BarDark);               // drop shadow
        raster.BevelBox(Left, Top, 75, 11, BarFace, BarLight, BarDark);
        raster.FillRect(Left + 2, Top + 2, 15, 7, touch);                  // team colour chip
        int number = player.Def != null ? player.Def.Number : 0;
        int numberWidth = Dunk98Font.NumberWidth(number, 1, 1);
        // Centres the number in the 17-px chip with integer division. A 7-px-wide number starts at
        // 9 + 5 = 14.
        raster.Number(Left + 1 + (17 - numberWidth) / 2, Top + 2, number, 1, digit);
        // Tank starts at x 27, just right of the chip.
        const int TankLeft = Left + 17 + 2;
        raster.FillRect(TankLeft, Top + 3, 52, 5, BarWell);                // the well: 50 px of tank + its rim
        float fraction = Mathf.Clamp01(player.Stamina);
        // Each pixel is 2% of stamina, so 0.3 fills 15 of 50 px. Below 0.3 the bar switches to the
        // low colour.
        int fill = Mathf.RoundToInt(50.0f * fraction);
        // Zero stamina draws only the empty well.
        if (fill > 0) raster.FillRect(TankLeft + 1, Top + 4, fill, 3, fraction < 0.3f ? StaminaLow : StaminaFull);
    }
}
