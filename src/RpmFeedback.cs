/*
 * Turns a race's per-step events and the player car's state into sound requests for the frame.
 * ObserveRace adds one-shot sounds to a fixed 32-entry list, counting any overflow, and sets the
 * engine, skid and off-road loop flags from the player car. The list keeps growing until
 * ClearSounds, and LoopsOff returns the loops to silence and idle pitch. SoundId and FileName map
 * the sound enum to string ids.
 */
using UnityEngine;

namespace InternetCafeIdle {
public sealed class RpmFeedback
{
	/// Per-frame SFX events: at most this many are stored, the rest are counted in DroppedSounds
	public const int MaxSounds = 32;

	public const string FilePrefix = "rpm_";
	public const string EngineClip = "rpm_engine";
	public const string SkidClip = "rpm_skid";
	public const string OffroadClip = "rpm_offroad";

	/// engine loop pitch from idle to redline revs
	public const float PitchIdle = 0.6f;
	public const float PitchRedline = 2.2f;

	public const float SkidSlip = 2f;
	public const float SkidSlipFull = 6f;
	public const float SkidMinSpeed = 10f;
	public const float OffroadMinSpeed = 3f;

	private readonly RpmSoundEvent[] sounds = new RpmSoundEvent[MaxSounds];

	public int SoundCount { get { return soundCount; } }
	private int soundCount;

	/// <summary>
	/// Starts at idle pitch and goes back to it on LoopsOff.
	/// </summary>
	public float EnginePitch { get; private set; } = PitchIdle;

	/// How many SFX events this frame could not be stored (see MaxSounds)
	public int DroppedSounds { get; private set; }
	public bool EngineOn { get; private set; }
	public bool SkidOn { get; private set; }
	public float SkidVolume { get; private set; }
	public bool OffroadOn { get; private set; }

	public RpmSoundEvent Sound(int index) { return sounds[index]; }

	public static string SoundId(RpmSound sound)
	{
		int i = (int)sound;
		// Values outside Ids give null, and FileName passes that null on.
		return i < 0 || i >= Ids.Length ? null : Ids[i];
	}
	public static string FileName(RpmSound sound)
	{
		string id = SoundId(sound);
		return id == null ? null : FilePrefix + id;
	}

	public static float PitchFor(float rpm, float idleRpm, float redlineRpm)
	{
		float span = redlineRpm - idleRpm;
		// A non-positive rev span gives idle pitch. With idle 1000, redline 7000 and 4000 rpm, t =
		// 0.5 and the pitch is 0.6 + 1.6 * 0.5 = 1.4.
		float t = span > 0f ? (rpm - idleRpm) / span : 0f;
		t = t < 0f ? 0f : t > 1f ? 1f : t;
		return PitchIdle + (PitchRedline - PitchIdle) * t;
	}

	internal void ClearSounds()
	{
		soundCount = 0;
		DroppedSounds = 0;
	}

	internal void Add(RpmSound sound, int frame)
	{
		if (soundCount >= MaxSounds)
		{
			++DroppedSounds;
			return;
		}
		sounds[soundCount].Sound = sound;
		sounds[soundCount].Frame = frame;
		++soundCount;
	}

	internal void LoopsOff()
	{
		EngineOn = false;
		SkidOn = false;
		SkidVolume = 0f;
		OffroadOn = false;
		EnginePitch = PitchIdle;
	}

	/// `stepped` is whether the race actually advanced this frame; only then are the events
	/// of the last Step collected
	internal void ObserveRace(RpmRace race, int frame, int laps, bool stepped)
	{
		int mine = race.PlayerIndex;

		// If the race did not step, no events are read, but the loop state below is still
		// refreshed.
		int count = stepped ? race.EventCount : 0;
		for (int i = 0; i < count; ++i)
		{
			RpmEvent e = race.Events[i];
			switch (e.Kind)
			{
				case RpmEventKind.CountdownBeep:
					Add(RpmSound.Beep, frame);
					break;
				case RpmEventKind.Go:
					Add(RpmSound.Go, frame);
					break;
				case RpmEventKind.GearUp:
					// Shift plays only when e.Value is at least 2 on an upshift or at least 1 on a
					// downshift.
					if (e.Car == mine && e.Value >= 2) Add(RpmSound.Shift, frame);
					break;
				case RpmEventKind.GearDown:
					if (e.Car == mine && e.Value >= 1) Add(RpmSound.Shift, frame);
					break;
				case RpmEventKind.WallHit:
					if (e.Car == mine) Add(RpmSound.Wall, frame);
					break;
				case RpmEventKind.CarHit:
					// Sounds when the player is either party to the collision.
					if (e.Car == mine || e.Other == mine) Add(RpmSound.Bump, frame);
					break;
				case RpmEventKind.LapCompleted:
					// A lap whose Value reaches `laps` gets no Lap sound.
					if (e.Car == mine && e.Value < laps) Add(RpmSound.Lap, frame);
					break;
				case RpmEventKind.Finished:
					if (e.Car == mine) Add(RpmSound.Finish, frame);
					break;
			}
		}

		RpmCar car = race.Cars[mine];
		EngineOn = true;
		EnginePitch = PitchFor(car.Rpm, car.Spec.IdleRpm, car.Spec.RedlineRpm);

		float speed = Mathf.Abs(car.U);
		float slip = Mathf.Abs(car.W);
		SkidOn = slip > SkidSlip && speed > SkidMinSpeed;
		// Volume ramps from 0 at slip 2 to 1 at slip 6. For example, slip 4 gives (4 - 2) / 4 =
		// 0.5.
		SkidVolume = SkidOn ? Mathf.Min(1f, (slip - SkidSlip) / (SkidSlipFull - SkidSlip)) : 0f;

		OffroadOn = car.OffRoad && speed > OffroadMinSpeed;
	}

	/// <summary>
	/// Indexed by the RpmSound integer value in SoundId, so its order follows that enum.
	/// </summary>
	private static readonly string[] Ids = { "bump", "wall", "shift", "beep", "go", "lap", "finish", "result", "menu_move_v2", "menu_ok_v2", "menu_back_v2" };
}
}
