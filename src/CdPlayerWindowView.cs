/*
 * Builds and drives a Win98-style CD player window that shows the current track and elapsed time
 * and lets the player pick, play, stop and repeat tracks. Create loads the theme and track list,
 * then activates the root so Awake builds the hidden window; Open shows it. While visible, Update
 * closes the window once the CdPlayer research feature is no longer unlocked, and redraws whenever
 * the audio player's track, second or repeat flag changes. Button clicks either call the audio
 * player directly or write the selection to the settings service and then ask the audio player to
 * reapply it. Labels are re-localized on each Open and on every LanguageChanged event received
 * while enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class CdPlayerWindowView : MonoBehaviour
    {
        private const string LayerName = "CdPlayerLayer";
        private const string TitleKey = "cd_player.window.title";
        private const string PlayKey = "cd_player.button.play";
        private const string StopKey = "cd_player.button.stop";
        private const string PreviousKey = "cd_player.button.previous";
        private const string NextKey = "cd_player.button.next";
        private const string RepeatOnKey = "cd_player.button.repeat_on";
        private const string RepeatOffKey = "cd_player.button.repeat_off";
        private const string TrackKey = "cd_player.track";
        private const float WindowWidth = 1090f, WindowHeight = 540f, WindowOffsetY = 60f, ContentY = 116f;
        private const float DisplayWidth = 560f, DisplayHeight = 150f, ButtonsX = 610f, ButtonWidth = 220f, ButtonGap = 12f;
        private const float ListY = 290f, ListRowHeight = 60f;
        private const float DigitWidth = 44f, DigitHeight = 80f, DigitGap = 4f;
        /// <summary>
        /// Research unlock is polled at most this often, measured in unscaled time, so the lookup
        /// is not repeated every frame.
        /// </summary>
        private const float LockCheckIntervalSeconds = 1f;
        private static readonly Color LedRed = new Color32(255, 0, 0, 255), DisplayBlack = new Color32(0, 0, 0, 255);
        private static readonly Color ListWhite = new Color32(255, 255, 255, 255), SelectionNavy = new Color32(0, 0, 128, 255);
        private SolitaireTheme theme;
        private Sprite[] ledDigitSprites;
        private CdPlayerTrackList trackList;
        private GameObject windowRoot;
        private TextMeshProUGUI titleLabel, playLabel, stopLabel, previousLabel, nextLabel, repeatLabel, fallbackDisplayLabel;
        private System.IDisposable languageChangedSubscription;
        private readonly List<Image> trackRows = new List<Image>();
        private readonly List<TextMeshProUGUI> trackLabels = new List<TextMeshProUGUI>();
        /// <summary>
        /// Six LED slots in display order: two for the track number, two for minutes, two for
        /// seconds.
        /// </summary>
        private readonly Image[] digits = new Image[6];
        /// <summary>
        /// -1 can never equal a clamped track or a floored elapsed second, so the first unforced
        /// refresh always draws.
        /// </summary>
        private int shownTrack = -1, shownSecond = -1;
        private bool shownRepeat;
        private float nextLockCheckTime;
        public bool IsVisible => windowRoot != null && windowRoot.activeSelf;

        /// <summary>
        /// Returns null, with a warning, when the parent, theme assets or a non-empty track list
        /// are missing. The clamp's upper bound counts the new root itself, since it is already a
        /// child of layerParent.
        /// </summary>
        public static CdPlayerWindowView Create(Transform layerParent, int siblingIndex, Sprite[] ledDigits)
        {
            var theme = SolitaireTheme.Load();
            var trackList = CdPlayerTrackList.Load();
            if (layerParent == null || theme == null || !theme.HasRequiredAssets(out _) || trackList == null || trackList.TrackCount == 0)
            {
                Debug.LogWarning("CD Player needs the Solitaire theme at Resources/InternetCafeIdle/SolitaireTheme and the track asset at Resources/InternetCafeIdle/CdPlayerTrackList (Tools/Internet Cafe Idle/CD Player/Build Track Asset).");
                return null;
            }
            var root = SyveTraUi.CreateRect(LayerName, layerParent);
            SyveTraUi.Stretch(root);
            root.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, layerParent.childCount - 1));
            // The root is created inactive so the fields below are set before Awake runs;
            // activating it afterwards runs Awake, which builds the window, and OnEnable, which
            // subscribes to language changes.
            root.gameObject.SetActive(false);
            var view = root.gameObject.AddComponent<CdPlayerWindowView>();
            view.theme = theme;
            view.trackList = trackList;
            // Without ten usable digit sprites the display falls back to a single text readout.
            view.ledDigitSprites = HasAllDigits(ledDigits) ? ledDigits : null;
            root.gameObject.SetActive(true);
            return view;
        }

        /// <summary>
        /// Builds only when Create has supplied a theme, so a component added any other way stays
        /// empty and Open does nothing.
        /// </summary>
        private void Awake() { if (theme != null) Build(); }
        private void OnEnable() => BindLanguageChangedEvent();
        private void OnDisable() => ClearLanguageChangedEvent();

        private void Update()
        {
            if (!IsVisible) return;
            if (Time.unscaledTime >= nextLockCheckTime)
            {
                nextLockCheckTime = Time.unscaledTime + LockCheckIntervalSeconds;
                // Returning right after Close skips a redraw of a window that is now hidden.
                if (!IsUnlocked()) { Close(); return; }
            }
            RefreshState(false);
        }

        public void Open()
        {
            if (windowRoot == null) return;
            windowRoot.SetActive(true);
            // Moving the window to the end of its parent's children makes it draw above its
            // siblings.
            windowRoot.transform.SetAsLastSibling();
            RefreshLocalizedContent();
            RefreshState(true);
        }

        public void Close() { if (windowRoot != null) windowRoot.SetActive(false); }

        /// <summary>
        /// A later sibling draws on top. Moving self onto the other's index shifts the other one
        /// place, e.g. self 1 and other 3 with inFront gives self 3 and other 2. Nothing happens if
        /// the layers have different parents or the order already matches.
        /// </summary>
        public void PlaceLayer(Transform otherLayer, bool inFront)
        {
            if (otherLayer == null || otherLayer.parent != transform.parent) return;
            int otherIndex = otherLayer.GetSiblingIndex(), selfIndex = transform.GetSiblingIndex();
            if (inFront && selfIndex < otherIndex || !inFront && selfIndex > otherIndex) transform.SetSiblingIndex(otherIndex);
        }

        public bool IsInFrontOf(Transform otherLayer) => otherLayer != null && otherLayer.parent == transform.parent && transform.GetSiblingIndex() > otherLayer.GetSiblingIndex();

        private void Build()
        {
            var window = Win98WindowChrome.CreateWindow(theme, "CdPlayerWindow", transform, new Vector2(WindowWidth, WindowHeight), WindowOffsetY, Close, out titleLabel);
            windowRoot = window.gameObject;
            var rect = window.rectTransform;
            var pad = 24f;
            BuildDisplay(rect, pad);
            var leftX = ButtonsX;
            // The second button row sits 76 units below the first, leaving 12 units below the
            // 64-unit-high Play and Stop buttons.
            var backY = ContentY + 76f;
            Win98WindowChrome.CreatePushButton(theme, "PlayButton", rect, leftX, ContentY, ButtonWidth, 64f, out playLabel).onClick.AddListener(Play);
            Win98WindowChrome.CreatePushButton(theme, "StopButton", rect, leftX + ButtonWidth + ButtonGap, ContentY, ButtonWidth, 64f, out stopLabel).onClick.AddListener(Stop);
            Win98WindowChrome.CreatePushButton(theme, "PreviousButton", rect, leftX, backY, ButtonWidth, 64f, out previousLabel).onClick.AddListener(Previous);
            Win98WindowChrome.CreatePushButton(theme, "NextButton", rect, leftX + ButtonWidth + ButtonGap, backY, ButtonWidth, 64f, out nextLabel).onClick.AddListener(Next);
            // Spans both button columns: 2 × 220 + 12 = 452 wide.
            Win98WindowChrome.CreatePushButton(theme, "RepeatButton", rect, leftX, ListY, ButtonWidth * 2f + ButtonGap, 64f, out repeatLabel).onClick.AddListener(ToggleRepeat);
            // Every track gets a row, so the list grows with the track count; the frame adds 16
            // for its 8-unit inset on each side.
            var visibleListHeight = trackList.TrackCount * ListRowHeight;
            var frame = SyveTraUi.CreateSliced("TrackList", rect, theme.InnerFrameSprite, 0.5208333f);
            SyveTraUi.PlaceTopLeft(frame.rectTransform, pad, ListY, DisplayWidth, visibleListHeight + 16f);
            var grid = SyveTraUi.CreateImage("Background", frame.rectTransform, theme.WhiteSprite, ListWhite);
            SyveTraUi.PlaceTopLeft(grid.rectTransform, 8f, 8f, DisplayWidth - 16f, visibleListHeight);
            for (var index = 0; index < trackList.TrackCount; index++)
            {
                // The for-loop variable is shared by all iterations, so each click handler needs
                // its own copy or every row would select the final value.
                var trackIndex = index;
                var row = SyveTraUi.CreateImage("Track" + (index + 1).ToString("00", CultureInfo.InvariantCulture), grid.rectTransform, theme.WhiteSprite, ListWhite, true);
                SyveTraUi.PlaceTopLeft(row.rectTransform, 0f, index * ListRowHeight, DisplayWidth - 16f, ListRowHeight);
                var button = SyveTraUi.AddButton(row);
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(() => SelectTrack(trackIndex));
                var label = SyveTraUi.CreateText("Label", row.rectTransform, theme.WindowFont, null, 34f, Win98WindowChrome.TextBlack, TextAlignmentOptions.Left);
                SyveTraUi.Stretch(label.rectTransform);
                label.rectTransform.offsetMin = new Vector2(16f, 0f);
                trackRows.Add(row); trackLabels.Add(label);
            }
            // The window starts hidden until Open is called.
            windowRoot.SetActive(false);
        }

        /// <summary>
        /// Lays out "[TT] MM:SS". Starting at x = 24, the opening bracket is followed by digits at
        /// 52 and 100, the closing bracket at 148, minute digits at 208 and 256, the colon at 302
        /// and second digits at 328 and 376, which ends at 420 inside the 544-wide black area.
        /// </summary>
        private void BuildDisplay(RectTransform window, float pad)
        {
            var frame = SyveTraUi.CreateSliced("Display", window, theme.InnerFrameSprite, 0.5208333f);
            SyveTraUi.PlaceTopLeft(frame.rectTransform, pad, ContentY, DisplayWidth, DisplayHeight);
            var black = SyveTraUi.CreateImage("Black", frame.rectTransform, theme.WhiteSprite, DisplayBlack);
            SyveTraUi.PlaceTopLeft(black.rectTransform, 8f, 8f, DisplayWidth - 16f, DisplayHeight - 16f);
            var parent = black.rectTransform;
            if (ledDigitSprites == null)
            {
                fallbackDisplayLabel = SyveTraUi.CreateText("Readout", parent, theme.WindowFont, null, 64f, LedRed, TextAlignmentOptions.Center);
                SyveTraUi.Stretch(fallbackDisplayLabel.rectTransform); return;
            }
            var y = 27f; var x = 24f;
            CreateDisplayText(parent, "OpenBracket", "[", x, y); x += 28f;
            digits[0] = CreateDigit(parent, x, y); x += DigitWidth + DigitGap;
            digits[1] = CreateDigit(parent, x, y); x += DigitWidth + DigitGap;
            CreateDisplayText(parent, "CloseBracket", "]", x, y); x += 60f;
            digits[2] = CreateDigit(parent, x, y); x += DigitWidth + DigitGap;
            digits[3] = CreateDigit(parent, x, y); x += DigitWidth + 2f;
            CreateDisplayText(parent, "Colon", ":", x, y); x += 26f;
            digits[4] = CreateDigit(parent, x, y); x += DigitWidth + DigitGap;
            digits[5] = CreateDigit(parent, x, y);
        }

        private Image CreateDigit(RectTransform parent, float x, float y)
        {
            // Each slot starts showing the sprite for zero until the first refresh.
            var image = SyveTraUi.CreateImage("Digit", parent, ledDigitSprites[0], Color.white);
            SyveTraUi.PlaceTopLeft(image.rectTransform, x, y, DigitWidth, DigitHeight);
            return image;
        }

        private void CreateDisplayText(RectTransform parent, string name, string glyph, float x, float y)
        {
            var label = SyveTraUi.CreateText(name, parent, theme.WindowFont, null, 64f, LedRed, TextAlignmentOptions.Center);
            SyveTraUi.PlaceTopLeft(label.rectTransform, x, y, 24f, DigitHeight);
            label.text = glyph;
        }

        /// <summary>
        /// Without an audio player the view shows track 1 at 00:00 with repeat on. Unless forced,
        /// nothing is redrawn while track, whole second and repeat flag match what is already
        /// shown.
        /// </summary>
        private void RefreshState(bool force)
        {
            var runtime = GameStartupLoopAudioPlayer.Instance;
            var track = runtime != null ? Mathf.Max(0, runtime.CdTrackIndex) : 0;
            var second = runtime != null ? Mathf.FloorToInt(runtime.MusicElapsedSeconds) : 0;
            var repeat = runtime == null || runtime.CdRepeat;
            if (!force && track == shownTrack && second == shownSecond && repeat == shownRepeat) return;
            shownTrack = track; shownSecond = second; shownRepeat = repeat;
            RefreshDisplay(track + 1, second);
            for (var index = 0; index < trackRows.Count; index++)
            {
                var selected = index == track;
                SyveTraUi.SetColor(trackRows[index], selected ? SelectionNavy : ListWhite);
                SyveTraUi.SetColor(trackLabels[index], selected ? Color.white : Win98WindowChrome.TextBlack);
            }
            // The repeat label is only set when localization is available; otherwise it keeps its
            // previous text.
            if (HasLocalization()) SyveTraUi.SetText(repeatLabel, Loc.Get(repeat ? RepeatOnKey : RepeatOffKey));
        }

        private void RefreshDisplay(int trackNumber, int seconds)
        {
            // Minutes are capped at 99 so they fit two digits, e.g. 3725 seconds gives 62 minutes
            // and remainder 5, shown as 62:05.
            var minutes = Mathf.Min(99, seconds / 60); var remainder = seconds % 60;
            if (fallbackDisplayLabel != null) { SyveTraUi.SetText(fallbackDisplayLabel, "[" + trackNumber.ToString("00", CultureInfo.InvariantCulture) + "] " + minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + remainder.ToString("00", CultureInfo.InvariantCulture)); return; }
            // The track number keeps only its last two digits, so 12 shows as 1 and 2.
            SetDigit(0, (trackNumber / 10) % 10); SetDigit(1, trackNumber % 10); SetDigit(2, minutes / 10); SetDigit(3, minutes % 10); SetDigit(4, remainder / 10); SetDigit(5, remainder % 10);
        }

        /// <summary>
        /// The clamp keeps the index within the ten sprites that HasAllDigits checked.
        /// </summary>
        private void SetDigit(int slot, int value) => SyveTraUi.SetSprite(digits[slot], ledDigitSprites[Mathf.Clamp(value, 0, 9)]);
        private void Play() { GameStartupLoopAudioPlayer.Instance?.PlayCdMusic(); RefreshState(true); }
        private void Stop() { GameStartupLoopAudioPlayer.Instance?.StopCdMusic(); RefreshState(true); }
        private void Previous() => SelectTrack(CdPlayerTrackList.GetPreviousTrackIndex(CurrentTrack, trackList.TrackCount));
        private void Next() => SelectTrack(CdPlayerTrackList.GetNextTrackIndex(CurrentTrack, trackList.TrackCount));
        /// <summary>
        /// Keeps the current track and flips repeat. With no audio player the stored flag is false.
        /// </summary>
        private void ToggleRepeat() { var runtime = GameStartupLoopAudioPlayer.Instance; Store(CurrentTrack, runtime != null && !runtime.CdRepeat); }
        /// <summary>
        /// Out-of-range indices are clamped to the list, and the current repeat flag is kept,
        /// defaulting to true with no audio player.
        /// </summary>
        private void SelectTrack(int index) { var runtime = GameStartupLoopAudioPlayer.Instance; Store(Mathf.Clamp(index, 0, trackList.TrackCount - 1), runtime == null || runtime.CdRepeat); }

        /// <summary>
        /// The settings service is written first, then the audio player is told to reapply the
        /// selection, then the view redraws regardless of cached values. Each of the first two
        /// steps is skipped when its instance is absent.
        /// </summary>
        private void Store(int track, bool repeat)
        {
            if (GameSettingsService.HasInstance) GameSettingsService.Instance.SetCdPlayerSelection(track, repeat);
            GameStartupLoopAudioPlayer.Instance?.RefreshCdPlayerSelection();
            RefreshState(true);
        }

        /// <summary>
        /// Same fallback and clamp as RefreshState, so button actions start from the track that is
        /// shown.
        /// </summary>
        private int CurrentTrack => GameStartupLoopAudioPlayer.Instance != null ? Mathf.Max(0, GameStartupLoopAudioPlayer.Instance.CdTrackIndex) : 0;
        private static bool IsUnlocked() => InternetCafeGameRoot.TryGetContext(out var context) && context.Research != null && context.Research.IsGameFeatureUnlocked("CdPlayer");
        /// <summary>
        /// Sprite index equals digit value, so all of indices 0–9 must be present and non-null.
        /// </summary>
        private static bool HasAllDigits(Sprite[] sprites) { if (sprites == null || sprites.Length < 10) return false; for (var i = 0; i < 10; i++) if (sprites[i] == null) return false; return true; }
        /// <summary>
        /// Track labels get two-digit numbers from index + 1. The forced state refresh at the end
        /// also re-localizes the repeat label.
        /// </summary>
        private void RefreshLocalizedContent() { if (windowRoot == null || !HasLocalization()) return; SyveTraUi.SetText(titleLabel, Loc.Get(TitleKey)); SyveTraUi.SetText(playLabel, Loc.Get(PlayKey)); SyveTraUi.SetText(stopLabel, Loc.Get(StopKey)); SyveTraUi.SetText(previousLabel, Loc.Get(PreviousKey)); SyveTraUi.SetText(nextLabel, Loc.Get(NextKey)); for (var i = 0; i < trackLabels.Count; i++) SyveTraUi.SetText(trackLabels[i], Loc.Format(TrackKey, (i + 1).ToString("00", CultureInfo.InvariantCulture))); RefreshState(true); }
        /// <summary>
        /// Subscribes once. If the game root does not exist when the view is enabled, no
        /// subscription is made until the next enable.
        /// </summary>
        private void BindLanguageChangedEvent() { if (languageChangedSubscription == null && InternetCafeGameRoot.HasInstance) languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshLocalizedContent()); }
        private void ClearLanguageChangedEvent() { languageChangedSubscription?.Dispose(); languageChangedSubscription = null; }
        private static bool HasLocalization() => InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null;
    }
}
