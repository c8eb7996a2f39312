/*
 * Turns keyboard state into per-poll sets of game keys. Poll reads the Input System keyboard, or
 * the legacy Input class when there is none, and merges in script-held keys. From that it derives
 * Held, Pressed (keys down now but not at the last poll, plus injected keys) and
 * PressedOrRepeated. The query methods and MatchInput only read what the latest Poll stored, so
 * Poll has to run before them each update. Letter actions are resolved through a layout object
 * that is rebuilt from key display names whenever the keyboard layout changes.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace InternetCafeIdle;

/// <summary>
/// Two-snapshot edge detection over the live keyboard, with script-held and injected keys merged in
/// and auto-repeat on the arrow keys.
/// </summary>
internal sealed class Dunk98Keys
{
    public Dunk98Key Held { get; private set; }
    public Dunk98Key Pressed { get; private set; }
    /// <summary>Pressed plus the arrow keys' auto-repeat.</summary>
    public Dunk98Key PressedOrRepeated { get; private set; }

    /// <summary>Keys held on behalf of a script, added to the keyboard's state on every poll.</summary>
    public Dunk98Key ScriptHeld { get; set; }

    /// <summary>Ignore the live keyboard.</summary>
    public bool IgnoreKeyboard { get; set; }

    /// <summary>
    /// In seconds: the wait before the first repeat of a held arrow, then the gap between later
    /// repeats.
    /// </summary>
    private const float RepeatDelay = 0.38f;
    private const float RepeatInterval = 0.11f;
    private const Dunk98Key RepeatKeys = Dunk98Key.Up | Dunk98Key.Down | Dunk98Key.Left | Dunk98Key.Right;

    /// <summary>
    /// The combined key set from the last Poll or Reset, used to detect which keys went down since
    /// then.
    /// </summary>
    private Dunk98Key previous;
    private Dunk98Key injected;
    private float repeatTimer;
    /// <summary>
    /// Static, so it is built lazily on the first layout rebuild and shared by every instance.
    /// </summary>
    private static int[] usKeyIds;  // Key values of A..Z, built once.

    private readonly SpaceRtsKeyLayout layout = new SpaceRtsKeyLayout();
    /// <summary>
    /// Scratch buffers reused across layout rebuilds; they only grow, and only the first entries
    /// filled by the latest rebuild are meaningful.
    /// </summary>
    private int[] candidateKeys = new int[0];
    private string[] candidateNames = new string[0];

    private static readonly Key[] LetterKeys =
    {
        Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I, Key.J, Key.K, Key.L, Key.M,
        Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S, Key.T, Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Z,
    };

    /// <summary>Queue keys to count as pressed on the next Poll.</summary>
    public void Inject(Dunk98Key key) => injected |= key;

    public bool WasPressed(Dunk98Key key) => (Pressed & key) != 0;
    public bool WasPressedOrRepeated(Dunk98Key key) => (PressedOrRepeated & key) != 0;
    public bool IsHeld(Dunk98Key key) => (Held & key) != 0;

    public void Poll(float dt)
    {
        // Script-held keys count even when the live keyboard is ignored.
        Dunk98Key now = (IgnoreKeyboard ? Dunk98Key.None : ReadKeyboard()) | ScriptHeld;
        // & binds before |, so this is (now & ~previous) | injected. An injected key therefore
        // reads as pressed even when it is not held.
        Dunk98Key pressedNow = now & ~previous | injected;
        // Injected keys last for exactly one Poll.
        injected = Dunk98Key.None;

        Dunk98Key repeated = Dunk98Key.None;   // only the arrow keys repeat
        Dunk98Key movement = now & RepeatKeys;
        // A fresh arrow press or releasing every arrow restarts the full delay. With 60 Hz polls,
        // holding Right first repeats after about 23 polls, then roughly every 7.
        if (movement == Dunk98Key.None || (pressedNow & RepeatKeys) != 0)
        {
            repeatTimer = RepeatDelay;
        }
        else
        {
            repeatTimer -= dt;
            if (repeatTimer <= 0.0f)
            {
                // Adds rather than assigns, so any overshoot past zero carries into the next
                // interval.
                repeatTimer += RepeatInterval;
                repeated = movement;
            }
        }

        previous = now;
        Held = now;
        Pressed = pressedNow;
        PressedOrRepeated = pressedNow | repeated;
    }

    /// <summary>Treat keys currently held as already-pressed baseline (so holding a key through a mode change doesn't re-fire).</summary>
    public void Reset()
    {
        Dunk98Key now = IgnoreKeyboard ? Dunk98Key.None : ReadKeyboard();
        // Script-held keys join the baseline too, so they don't fire as presses on the next Poll.
        previous = now | ScriptHeld;
        injected = Dunk98Key.None;
        // Outputs stay empty until the next Poll fills them.
        Held = Dunk98Key.None;
        Pressed = Dunk98Key.None;
        PressedOrRepeated = Dunk98Key.None;
        repeatTimer = RepeatDelay;
    }

    /// <summary>Re-resolves the letter keys by their display names whenever the keyboard layout changes.</summary>
    private void EnsureLayout(Keyboard keyboard)
    {
        string layout = keyboard.keyboardLayout;
        if (this.layout.IsCurrent(keyboard, layout)) return;
        if (usKeyIds == null)
        {
            usKeyIds = new int[LetterKeys.Length];
            for (int i = 0; i < LetterKeys.Length; i++) usKeyIds[i] = (int)LetterKeys[i];
        }

        ReadOnlyArray<KeyControl> allKeys = keyboard.allKeys;
        // Sized to allKeys.Count because the loop below can write at most one entry per key.
        if (candidateKeys.Length < allKeys.Count) { candidateKeys = new int[allKeys.Count]; candidateNames = new string[allKeys.Count]; }
        int valid = 0;
        for (int i = 0; i < allKeys.Count; i++)
        {
            KeyControl key = allKeys[i];
            if (key == null) continue;
            candidateKeys[valid] = (int)key.keyCode;
            candidateNames[valid] = key.displayName;
            valid++;
        }
        // valid tells Rebuild how many leading buffer entries to use, since null keys were
        // skipped.
        this.layout.Rebuild(keyboard, layout, valid, candidateKeys, candidateNames, usKeyIds);
    }

    private bool LetterDown(Keyboard keyboard, int letter)
    {
        int key = this.layout.KeyOf(letter);
        // Only a positive resolved key value is read from the keyboard; anything else counts as
        // not held.
        return key > 0 && keyboard[(Key)key].isPressed;
    }

    private Dunk98Key ReadKeyboard()
    {
        if (Keyboard.current is Keyboard keyboard)
        {
            EnsureLayout(keyboard);
            Dunk98Key keys = Dunk98Key.None;
            if (keyboard.upArrowKey.isPressed) keys |= Dunk98Key.Up;
            if (keyboard.downArrowKey.isPressed) keys |= Dunk98Key.Down;
            if (keyboard.leftArrowKey.isPressed) keys |= Dunk98Key.Left;
            if (keyboard.rightArrowKey.isPressed) keys |= Dunk98Key.Right;
            if (keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed) keys |= Dunk98Key.Enter;
            if (keyboard.escapeKey.isPressed) keys |= Dunk98Key.Escape;
            // The letter argument indexes the A..Z table: 0 is A, 18 is S and 3 is D, matching the
            // KeyCode fallback below.
            if (LetterDown(keyboard, 0)) keys |= Dunk98Key.Pass;
            if (LetterDown(keyboard, 18)) keys |= Dunk98Key.Shoot;
            if (LetterDown(keyboard, 3)) keys |= Dunk98Key.Steal;
            if (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) keys |= Dunk98Key.Turbo;
            return keys;
        }

        // Used only when no Input System keyboard exists. Letters are read at fixed KeyCodes here,
        // with no layout lookup.
        Dunk98Key scripted = Dunk98Key.None;
        if (Input.GetKey(KeyCode.UpArrow)) scripted |= Dunk98Key.Up;
        if (Input.GetKey(KeyCode.DownArrow)) scripted |= Dunk98Key.Down;
        if (Input.GetKey(KeyCode.LeftArrow)) scripted |= Dunk98Key.Left;
        if (Input.GetKey(KeyCode.RightArrow)) scripted |= Dunk98Key.Right;
        if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)) scripted |= Dunk98Key.Enter;
        if (Input.GetKey(KeyCode.Escape)) scripted |= Dunk98Key.Escape;
        if (Input.GetKey(KeyCode.A)) scripted |= Dunk98Key.Pass;
        if (Input.GetKey(KeyCode.S)) scripted |= Dunk98Key.Shoot;
        if (Input.GetKey(KeyCode.D)) scripted |= Dunk98Key.Steal;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) scripted |= Dunk98Key.Turbo;
        return scripted;
    }

    /// <summary>Maps the currently-held keys onto the match's input struct.</summary>
    public Dunk98Input MatchInput()
    {
        Dunk98Input input = new Dunk98Input();
        // Opposite keys cancel out: holding both Left and Right gives 0, and one of them gives ±1.
        input.MoveX = (IsHeld(Dunk98Key.Right) ? 1.0f : 0.0f) - (IsHeld(Dunk98Key.Left) ? 1.0f : 0.0f);
        input.MoveZ = (IsHeld(Dunk98Key.Up) ? 1.0f : 0.0f) - (IsHeld(Dunk98Key.Down) ? 1.0f : 0.0f);
        input.Turbo = IsHeld(Dunk98Key.Turbo);
        input.Pass = IsHeld(Dunk98Key.Pass);
        // Switch mirrors Pass and Jump mirrors Shoot, so the same key drives both fields.
        input.Switch = input.Pass;
        input.Shoot = IsHeld(Dunk98Key.Shoot);
        input.Jump = input.Shoot;
        input.Steal = IsHeld(Dunk98Key.Steal);
        return input;
    }
}
