/*
 * Drives the game view over its life. Open resets the pause flags and key state and shows Boot.
 * From then on, Update performs any pending rebuild and then, unless the host paused the game,
 * clamps the frame time, polls keys, sends Escape to HandleBack or the frame to the screen's
 * handler, and refreshes the prize line, blink, cheat line, hint and picture. Show is where
 * screens change: it stores the cursor, resets the timers and the match overlay, drops the match
 * session for screens other than Match and Final, and rebuilds now or on the next Update. A match
 * runs StartMatch, then UpdateMatch each frame with its period cards and a three-second
 * celebration, then FinishMatch, which builds the result and calls the host, and then LeaveFinal.
 * EnsureFrameSize sizes the frame texture from the area's aspect, UpdateLayout scales the stage to
 * cover the area, and UpdatePicture uploads either the match raster or a menu backdrop.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Color32 = UnityEngine.Color32;

namespace InternetCafeIdle
{
    /// <summary>
    /// Lifecycle, per-frame driving, screen transitions and the match-ending logic for
    /// <see cref="Dunk98GameView"/>. The screens themselves are in its other partials.
    /// </summary>
    public sealed partial class Dunk98GameView
    {
        #region Lifecycle

        /// <summary>
        /// Shows the game from its boot screen. Null options mean a default game.
        /// </summary>
        public void Open(Dunk98LaunchOptions launchOptions)
        {
            // The theme is set only by Create, so a view built any other way does nothing here.
            if (theme == null)
            {
                return;
            }

            options = launchOptions ?? new Dunk98LaunchOptions();

            if (options.Shareware)
            {
                // Shareware forces its fixed matchup before any screen is built.
                ApplySharewareSetup();
            }

            // The area may have changed shape since Build. A new width also drops the backdrop,
            // which is why the backdrop is checked afterwards.
            EnsureFrameSize();
            if (backdrop == null)
            {
                // The backdrop must share the frame width, since Upload ignores rasters of any
                // other width.
                backdrop = new Dunk98Backdrop(frameWidth);
            }

            if (timings == null)
            {
                // Loaded once and reused by every match session.
                timings = Dunk98MatchPresenter.TimingsFromClips();
            }

            isOpen = true;
            hostPaused = false;
            autoPaused = false;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            // Clears key state gathered before the game opened.
            keys.Reset();

            // Show resets screenTime, which starts the boot countdown.
            Show(Screen.Boot);
        }

        /// <summary>Closes the game and destroys it.</summary>
        public void Close()
        {
            // Makes repeat calls do nothing, for example one made from a Closed handler.
            if (closing)
            {
                return;
            }

            closing = true;
            // Closed fires only if the game was actually open.
            bool wasOpen = isOpen;
            isOpen = false;

            // The cheat session ends before the match session is dropped.
            EndCheats();

            session = null;
            menu = null;
            if (sound != null)
            {
                sound.StopAll();
            }

            ReleaseTexture();

            if (wasOpen)
            {
                Closed?.Invoke();
            }

            // Subscribers are dropped so no handler runs against a destroyed view.
            Closed = null;
            MatchFinished = null;
            // Destroy is deferred. When OnDisable runs, isOpen is already false, so it does not
            // pause.
            Destroy(gameObject);
        }

        public void Pause()
        {
            if (!isOpen || hostPaused)
            {
                return;
            }

            // Set before the branches so the game is marked paused whichever branch runs.
            hostPaused = true;

            // A finished match is settled at once; a running one opens the Pause menu
            // unless it or its controls page is already showing.
            if (screen == Screen.Match && session != null && session.FinalReached && !finalHandled)
            {
                // The result and the host callbacks run now. The Final screen is built on the next
                // Update, which rebuilds before it checks hostPaused, so the card appears while
                // the game is paused.
                FinishMatch(rebuildNow: false);
            }
            else if (screen == Screen.Match && matchOverlay != MatchOverlay.Pause
                                            && matchOverlay != MatchOverlay.PauseControls)
            {
                // Opens the Pause menu through the same deferred rebuild.
                matchOverlay = MatchOverlay.Pause;
                rebuildPending = true;
            }

            sound?.SetPaused(true);
        }

        public void Resume()
        {
            if (!isOpen || !hostPaused)
            {
                return;
            }

            // Resume keeps any Pause menu open, so the player continues from it.
            hostPaused = false;
            sound?.SetPaused(false);
            // Key state from before the pause is discarded.
            keys.Reset();
        }

        /// <summary>Lets the host pass its escape key to the game. True when a key was
        /// consumed.</summary>
        public bool TryHandleEscape()
        {
            // WantsKeyboard is false when the game is closed, paused by the host or inactive.
            if (!WantsKeyboard)
            {
                return false;
            }

            // Reports the key as used even when HandleBack ignores a repeat in the same frame.
            HandleBack();
            return true;
        }

        private void OnEnable()
        {
            BindLanguageChangedEvent();
            // Only a pause that OnDisable made is undone. A pause the host asked for stays.
            if (autoPaused)
            {
                autoPaused = false;
                Resume();
            }

            if (isOpen)
            {
                // The language may have changed while the view was unsubscribed, so the screen is
                // rebuilt on the next Update.
                rebuildPending = true;
            }
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            // autoPaused marks the pause as this method's own, so OnEnable undoes only that one.
            if (isOpen && !hostPaused)
            {
                Pause();
                autoPaused = true;
            }
        }

        /// <summary>
        /// Also covers destruction that did not go through Close.
        /// </summary>
        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            if (sound != null)
            {
                sound.StopAll();
            }

            ReleaseTexture();
        }

        private void ReleaseTexture()
        {
            // The RawImage is detached before the texture is destroyed.
            if (frameImage != null)
            {
                frameImage.texture = null;
            }

            if (frameTexture != null)
            {
                Destroy(frameTexture);
                frameTexture = null;
            }
        }

        private void BindLanguageChangedEvent()
        {
            // Subscribes once, and only when the game root exists. Without it, language changes
            // cause no rebuild.
            if (languageChangedSubscription == null && InternetCafeGameRoot.HasInstance)
            {
                // The handler rebuilds the current screen, and the cursor carries over.
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents
                    .Subscribe<LanguageChanged>(_ => RebuildScreen());
            }
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }
        #endregion

        #region Construction

        private void Build()
        {
            // The view has its own canvas, so it draws as a separate layer.
            Canvas canvas = gameObject.AddComponent<Canvas>();
            // TextMeshPro text needs these extra vertex channels on its canvas.
            canvas.additionalShaderChannels
                |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal
                   | AdditionalCanvasShaderChannels.Tangent;

            // The raycaster lets this canvas's hotspots and menus receive pointer events.
            gameObject.AddComponent<GraphicRaycaster>();

            // A transparent raycast target behind everything catches pointer events anywhere over
            // the view's area.
            var block = (Graphic)Dunk98Ui.CreateRect("Dunk98InputBlock", rootRect)
                .gameObject.AddComponent<Image>();
            Dunk98Ui.Stretch(block.rectTransform);
            block.color = Dunk98Ui.Clear;
            block.raycastTarget = true;

            // The stage is centred with size zero until EnsureFrameSize sets its width.
            stage = Dunk98Ui.CreateRect("Dunk98Stage", rootRect);
            stage.anchorMin = new Vector2(0.5f, 0.5f);
            stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.anchoredPosition = Vector2.zero;

            // The picture fills the stage and takes no pointer events, so clicks reach the
            // overlay's elements.
            frameImage = Dunk98Ui.CreateRect("Dunk98Picture", stage).gameObject.AddComponent<RawImage>();
            Dunk98Ui.Stretch(frameImage.rectTransform);
            frameImage.color = Color.white;
            frameImage.raycastTarget = false;

            // The overlay is a fixed 640x480 box centred on the stage and scaled with it. Its
            // height equals the stage's 480, so it fills the picture vertically.
            overlay = Dunk98Ui.CreateRect("Dunk98Screen", stage);
            overlay.anchorMin = new Vector2(0.5f, 0.5f);
            overlay.anchorMax = new Vector2(0.5f, 0.5f);
            overlay.pivot = new Vector2(0.5f, 0.5f);
            overlay.anchoredPosition = Vector2.zero;
            overlay.sizeDelta = new Vector2(640f, 480f);

            EnsureFrameSize();
            // The sound board is created after the rest of the layout is in place.
            sound = new Dunk98SoundBoard(transform, theme);
        }

        /// <summary>How far the stage reaches past each side of the 640-unit layout.
        /// Full-bleed strips and click catchers extend this far so no part of the
        /// picture is left uncovered.</summary>
        private float ScreenBleed => (stage.sizeDelta.x - 640f) * 0.5f;

        /// <summary>Recreates the frame texture when the area's aspect calls for a
        /// different width, and resizes the stage to match.</summary>
        private void EnsureFrameSize()
        {
            Vector2 size = rootRect.rect.size;
            // Before the layout has a size, the width falls back to 320.
            int width = size.x > 0f && size.y > 0f
                ? Dunk98Raster.WidthForAspect(size.x / size.y)
                : 320;

            // Does nothing when the width is unchanged and a texture exists.
            if (width == frameWidth && frameTexture != null)
            {
                return;
            }

            ReleaseTexture();

            frameWidth = width;
            // Point filtering keeps the enlarged game pixels hard-edged. No mip chain is made, and
            // DontSave keeps the texture out of saved scenes.
            frameTexture = new Texture2D(frameWidth, 240, TextureFormat.RGBA32, false)
            {
                name = FrameTextureName,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            // The staging buffer holds one Color32 per frame pixel.
            uploadBuffer = new Color32[frameWidth * 240];
            frameImage.texture = frameTexture;

            // Each game pixel is two layout units, so 240 rows give 480, matching the overlay. A
            // 426-pixel frame gives an 852-unit stage and a ScreenBleed of 106.
            stage.sizeDelta = new Vector2(frameWidth * 2f, 480f);
            // The backdrop is dropped because of the new width. Open creates a new one.
            backdrop = null;
            pictureDirty = true;
            // Clearing the remembered size forces UpdateLayout to recompute.
            lastLayoutSize = Vector2.zero;
            UpdateLayout();
        }

        /// <summary>Scales the stage uniformly so it covers the whole area.</summary>
        private void UpdateLayout()
        {
            if (rootRect == null || stage == null)
            {
                return;
            }

            Vector2 area = rootRect.rect.size;
            // Skips the work while the area is unchanged.
            if (area == lastLayoutSize)
            {
                return;
            }

            lastLayoutSize = area;
            Vector2 bitmap = stage.sizeDelta;
            // Taking the larger ratio makes the stage cover the area, and the overhang on the
            // other axis is cropped. An area of 1920x1080 with an 852x480 stage gives max(2.2535,
            // 2.25) = 2.2535, so the picture is 1920x1081.7.
            float scale = Mathf.Max(area.x / bitmap.x, area.y / bitmap.y);
            // Catches zero, negative and NaN scales, for example from an area with no size yet.
            if (!(scale > 0f))
            {
                scale = 1f;
            }

            stage.localScale = new Vector3(scale, scale, 1f);
        }
        #endregion

        #region Per-frame driving

        private void Update()
        {
            if (!isOpen || theme == null)
            {
                return;
            }

            // Runs before the pause check, so rebuilds that Pause or FinishMatch deferred still
            // happen while the game is paused.
            if (rebuildPending)
            {
                RebuildScreen();
            }

            if (hostPaused)
            {
                return;
            }

            // Unscaled time ignores Time.timeScale, and the clamp limits a frame to 0.1 seconds.
            float delta = Mathf.Min(Time.unscaledDeltaTime, MaxFrameDelta);
            UpdateLayout();
            keys.Poll(delta);
            screenTime += delta;

            sound.Tick(delta);

            // An Escape frame goes only to HandleBack, and the screen's own handler is skipped.
            if (keys.WasPressed(Dunk98Key.Escape))
            {
                HandleBack();
            }
            else
            {
                UpdateScreen(delta);
            }

            // HandleBack or a screen handler may have closed the game this frame.
            if (!isOpen)
            {
                return;
            }

            RefreshPrizeLine(delta);

            if (blinkLabel != null)
            {
                // The prompt shows for the first 0.62 of every second on the screen.
                blinkLabel.enabled = screenTime % 1f < 0.62f;
            }

            UpdateCheatLine();

            // The control hint shows only in the first seconds of the first period.
            if (hintRoot != null)
            {
                // The hint needs a running session with no overlay, in period 1 before HintSeconds
                // of live play, and not finished.
                bool show = session != null && matchOverlay == MatchOverlay.None
                            && session.Match.Period == 1 && session.LiveSeconds < HintSeconds
                            && !session.FinalReached;
                if (hintRoot.activeSelf != show)
                {
                    hintRoot.SetActive(show);
                }
            }

            // The picture is drawn last, after all state changes this frame.
            UpdatePicture(delta);
        }

        private void UpdateScreen(float dt)
        {
            switch (screen)
            {
                case Screen.Boot:
                    // Boot ends after BootSeconds or on Enter, including Enter injected by a
                    // click.
                    if (screenTime >= BootSeconds || keys.WasPressed(Dunk98Key.Enter))
                    {
                        Show(Screen.Title);
                    }
                    break;
                case Screen.Title:
                    if (keys.WasPressed(Dunk98Key.Enter))
                    {
                        sound.MenuSelect();
                        Show(Screen.MainMenu);
                    }
                    break;
                case Screen.MainMenu:
                case Screen.Options:
                case Screen.TeamSelect:
                    // These screens are menu-driven, and the menu's command callbacks change the
                    // screen.
                    menu?.HandleKeys(keys);
                    break;
                case Screen.Controls:
                    if (keys.WasPressed(Dunk98Key.Enter))
                    {
                        sound.MenuBack();
                        // Returns to whichever screen OpenControls recorded.
                        Show(controlsReturn);
                    }
                    break;
                case Screen.PreMatch:
                    if (keys.WasPressed(Dunk98Key.Enter))
                    {
                        sound.MenuSelect();
                        StartMatch();
                    }
                    break;
                case Screen.Match:
                    UpdateMatch(dt);
                    break;
                case Screen.Final:
                    // Enter is ignored for the first 0.4 seconds on the screen.
                    if (keys.WasPressed(Dunk98Key.Enter) && screenTime > 0.4f)
                    {
                        sound.MenuSelect();
                        LeaveFinal();
                    }
                    break;
                case Screen.Shareware:
                    if (keys.WasPressed(Dunk98Key.Enter) && screenTime > 0.4f)
                    {
                        sound.MenuSelect();

                        // Closing applies only when the screen came from Quit. After a match, the
                        // game returns to the main menu.
                        if (sharewareClosesGame)
                        {
                            Close();
                        }
                        else
                        {
                            Show(Screen.MainMenu);
                        }
                    }
                    break;
            }
        }

        /// <summary>Back arrives twice when the launcher's own escape handler passes it
        /// along; the frame counter makes the second hit do nothing.</summary>
        private void HandleBack()
        {
            // Only one Back per frame is handled, and none once the game has closed.
            if (lastBackFrame == Time.frameCount || !isOpen)
            {
                return;
            }

            lastBackFrame = Time.frameCount;

            switch (screen)
            {
                case Screen.Boot:
                    Show(Screen.Title);
                    break;
                case Screen.Title:
                case Screen.MainMenu:
                    sound.MenuBack();
                    // Quitting from the title or main menu closes the game, or shows the shareware
                    // screen first.
                    QuitToWindows();
                    break;
                case Screen.Options:
                case Screen.TeamSelect:
                    sound.MenuBack();
                    Show(Screen.MainMenu);
                    break;
                case Screen.Controls:
                    sound.MenuBack();
                    Show(controlsReturn);
                    break;
                case Screen.PreMatch:
                    sound.MenuBack();
                    Show(Screen.TeamSelect);
                    break;
                case Screen.Match:
                    // Back on a finished match skips the rest of the celebration.
                    if (session != null && session.FinalReached && !finalHandled)
                    {
                        sound.MenuSelect();
                        FinishMatch();
                    }
                    else if (matchOverlay == MatchOverlay.Pause)
                    {
                        sound.MenuBack();
                        ResumeMatch();
                    }
                    else if (matchOverlay == MatchOverlay.PauseControls
                             || matchOverlay == MatchOverlay.Cheats)
                    {
                        sound.MenuBack();
                        OpenPauseMenu();
                    }
                    else
                    {
                        // Back during live play opens the Pause menu.
                        sound.MenuSelect();
                        OpenPauseMenu();
                    }
                    break;
                case Screen.Final:
                    if (screenTime > 0.4f)
                    {
                        sound.MenuBack();
                        LeaveFinal();
                    }
                    break;
                case Screen.Shareware:
                    sound.MenuBack();
                    if (sharewareClosesGame)
                    {
                        Close();
                    }
                    else
                    {
                        Show(Screen.MainMenu);
                    }
                    break;
            }
        }
        #endregion

        #region Screen and match transitions

        private void Show(Screen next, bool rebuildNow = true)
        {
            RememberSelection();
            screen = next;
            screenTime = 0f;
            pictureDirty = true;
            // Starting the timer at a full interval lets the first match frame draw at once.
            pictureTimer = PictureInterval;
            matchOverlay = MatchOverlay.None;

            // The session stays for Match and for Final, which draws the last match frame and its
            // stats.
            if (next != Screen.Match && next != Screen.Final)
            {
                session = null;
                sound.SetCrowd(0f);
            }

            // Nulling the menu keeps RebuildScreen from carrying the old screen's cursor.
            menu = null;
            if (rebuildNow)
            {
                RebuildScreen();
            }
            else
            {
                // The deferred rebuild is done at the start of the next Update.
                rebuildPending = true;
            }
        }

        private void QuitToWindows()
        {
            if (options.Shareware)
            {
                sharewareClosesGame = true;
                Show(Screen.Shareware);
            }
            else
            {
                Close();
            }
        }

        /// <summary>The shareware always plays the same fixed matchup, quarter length and
        /// difficulty, whatever was picked last.</summary>
        private void ApplySharewareSetup()
        {
            // A missing abbreviation falls back to the first team.
            homeIndex = Mathf.Max(0, IndexOfTeam("BAY"));
            awayIndex = Mathf.Max(0, IndexOfTeam("RDG"));
            quarterMinutes = 2;
            difficulty = Dunk98Difficulty.Pro;
        }

        private static int IndexOfTeam(string abbreviation)
        {
            for (int i = 0; i < Dunk98Teams.All.Length; i++)
            {
                if (Dunk98Teams.All[i].Abbreviation == abbreviation)
                {
                    return i;
                }
            }

            return -1;
        }

        private void StartMatch()
        {
            // Home is always team 0 and the human plays it. The seed is DebugSeed when set,
            // otherwise derived from Environment.TickCount.
            var settings = new Dunk98MatchSettings
            {
                Home = Dunk98Teams.All[homeIndex],
                Away = Dunk98Teams.All[awayIndex],
                QuarterSeconds = quarterMinutes * 60f,
                Periods = 4,
                Difficulty = difficulty,
                HumanTeam = 0,
                Seed = DebugSeed != 0
                    ? DebugSeed : (uint)(Environment.TickCount ^ 0x5BD1E995),
            };

            // The renderer gets the current frame width, so its raster passes Upload's width
            // check.
            session = new Dunk98MatchSession(settings, timings, frameWidth);
            // Runs after the session exists, so ApplyCheats reaches the new match.
            StartCheats();
            finalTimer = 0f;
            finalHandled = false;
            lastResult = null;
            lastPrizeLine = null;
            Show(Screen.Match);
            // Show silences the crowd only for other screens, so it is raised here after the
            // screen change.
            sound.SetCrowd(1f);
        }

        private void UpdateMatch(float dt)
        {
            if (session == null)
            {
                return;
            }

            switch (matchOverlay)
            {
                // The simulation is frozen while these menus take the keys.
                case MatchOverlay.Pause:
                case MatchOverlay.Cheats:
                    menu?.HandleKeys(keys);
                    return;
                case MatchOverlay.PauseControls:
                    if (keys.WasPressed(Dunk98Key.Enter))
                    {
                        sound.MenuBack();
                        OpenPauseMenu();
                    }
                    return;
                case MatchOverlay.PeriodCard:
                    periodCardTimer += dt;
                    if (periodCardHold)
                    {
                        // Enter ends the card early; otherwise it holds for five seconds.
                        if ((keys.WasPressed(Dunk98Key.Enter) && periodCardTimer > 0.6f)
                            || periodCardTimer > 5f)
                        {
                            // The prompt is hidden without a rebuild. The click catcher stays
                            // until the next rebuild but no longer matters.
                            periodCardHold = false;
                            if (blinkLabel != null)
                            {
                                blinkLabel.gameObject.SetActive(false);
                                blinkLabel = null;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }

                    // After the hold ends, the card stays up while the match is still in its
                    // break. Meanwhile the code falls through, so the simulation keeps advancing.
                    if (session.Match.Phase != Dunk98MatchPhase.PeriodBreak)
                    {
                        matchOverlay = MatchOverlay.None;
                        RebuildScreen();
                    }

                    break;
            }

            // Cheat letters are read only with no overlay shown, so not during a period card.
            FeedCheats();

            // A harness may scale the step with DebugStepMultiplier; the picture is still
            // drawn once at the end of the frame.
            session.Advance(dt * Mathf.Max(1, DebugStepMultiplier), DebugMatchInput, keys, sound);

            // The session raises this flag once per break, and it is cleared here so the card
            // opens once.
            if (session.PeriodBreakPending)
            {
                session.PeriodBreakPending = false;
                matchOverlay = MatchOverlay.PeriodCard;
                periodCardHold = true;
                periodCardTimer = 0f;
                RebuildScreen();
            }

            if (session.FinalReached && !finalHandled)
            {
                // Scaled like the simulation, so a sped-up harness also ends the celebration
                // sooner.
                finalTimer += dt * Mathf.Max(1, DebugStepMultiplier);
                if (finalTimer >= FinalCelebrationSeconds)
                {
                    FinishMatch();
                }
            }
        }

        private void OpenPauseMenu()
        {
            matchOverlay = MatchOverlay.Pause;
            RebuildScreen();
        }

        private void ResumeMatch()
        {
            // Returns to the period card if the break is still running, otherwise to live play.
            matchOverlay = session != null && session.Match.Phase == Dunk98MatchPhase.PeriodBreak
                ? MatchOverlay.PeriodCard
                : MatchOverlay.None;

            if (matchOverlay != MatchOverlay.PeriodCard)
            {
                periodCardHold = false;
            }
            else if (periodCardHold)
            {
                // A held card gets its full five seconds again.
                periodCardTimer = 0f;
            }

            // Clears key state so the key that chose Resume does not reach the match.
            keys.Reset();
            RebuildScreen();
        }

        private void QuitMatch()
        {
            // Quitting gives no result, no prize and no MatchFinished event.
            session = null;
            if (options.Shareware)
            {
                sharewareClosesGame = false;
                Show(Screen.Shareware);
            }
            else
            {
                Show(Screen.MainMenu);
            }
        }

        private void FinishMatch(bool rebuildNow = true)
        {
            // Set first so HandleBack, Pause and UpdateMatch cannot finish the match twice.
            finalHandled = true;
            Dunk98Match match = session.Match;
            Dunk98MatchSettings settings = match.Settings;

            // With two-minute quarters, RegulationMinutesPlayed is 4 * 120 / 60 = 8. A match
            // ending in period 6 gives OvertimePeriods 2. HumanWon needs a human team of 0 or
            // above that matches the winner.
            var result = new Dunk98MatchResult
            {
                HomeAbbreviation = match.Teams[0].Abbreviation,
                AwayAbbreviation = match.Teams[1].Abbreviation,
                HomeScore = match.Score[0],
                AwayScore = match.Score[1],
                HumanTeam = settings.HumanTeam,
                Winner = match.Winner,
                HumanWon = settings.HumanTeam >= 0 && match.Winner == settings.HumanTeam,
                RegulationMinutesPlayed = settings.Periods
                                          * settings.QuarterSeconds / 60f,
                OvertimePeriods = Mathf.Max(0, match.Period - settings.Periods),
                Shareware = options.Shareware,
                Difficulty = settings.Difficulty,
            };

            lastResult = result;
            // Cleared first, so a failing AwardPrize leaves no line.
            lastPrizeLine = null;

            // The host's own callbacks can fail; the match is already over and must still
            // end cleanly, so a missing credit or prize line is survivable and a stuck
            // final screen is not.
            try
            {
                lastPrizeLine = options.AwardPrize != null ? options.AwardPrize(result) : null;
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }

            try
            {
                MatchFinished?.Invoke(result);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }

            // The crowd drops to a murmur for the final card.
            sound.SetCrowd(0.35f);
            // Show keeps the session, so the Final screen can draw the last frame and the stats.
            Show(Screen.Final, rebuildNow);
        }

        private void LeaveFinal()
        {
            // The session is dropped before the next screen, ending the match's last picture.
            session = null;

            if (options.Shareware)
            {
                sharewareClosesGame = false;
                Show(Screen.Shareware);
            }
            else
            {
                Show(Screen.MainMenu);
            }
        }
        #endregion

        #region The picture

        private void UpdatePicture(float dt)
        {
            pictureTimer += dt;

            if (screen == Screen.Match && session != null)
            {
                // The match picture is redrawn at most once per frame and no more than about 30
                // times a second. For example, with 0.05-second frames the remainder alternates
                // between 0.0167 and 0.0333.
                if (pictureTimer < PictureInterval)
                {
                    return;
                }

                // The remainder keeps the picture rate steady.
                pictureTimer %= PictureInterval;
                session.Draw();
                Upload(session.Renderer.Raster);
                return;
            }

            // Flips between 0 and 1 every quarter second of real time.
            int crowdFrame = (int)(Time.unscaledTime / MenuPictureInterval) & 1;
            // Boot, Final and Shareware are not animated and redraw only when marked dirty.
            bool animated = screen == Screen.Title
                            || screen == Screen.MainMenu
                            || screen == Screen.TeamSelect
                            || screen == Screen.Options
                            || screen == Screen.Controls
                            || screen == Screen.PreMatch;

            // Menu screens redraw when the crowd frame flips, four times a second.
            if (!pictureDirty && (!animated || crowdFrame == lastCrowdFrame))
            {
                return;
            }

            pictureDirty = false;
            lastCrowdFrame = crowdFrame;
            DrawScreenPicture(crowdFrame);
        }

        private void DrawScreenPicture(int crowdFrame)
        {
            switch (screen)
            {
                case Screen.Boot:
                    backdrop.Flat(Dunk98Ui.Black);
                    backdrop.LeagueMark(backdrop.Raster.Width / 2, 76, 2);
                    Upload(backdrop.Raster);
                    break;
                case Screen.Title:
                    backdrop.Arena(0, crowdFrame);
                    backdrop.Stipple();
                    backdrop.Logo(40, 6);
                    Upload(backdrop.Raster);
                    break;
                case Screen.MainMenu:
                    backdrop.Arena(1, crowdFrame);
                    backdrop.Stipple();
                    backdrop.Logo(14, 4);
                    Upload(backdrop.Raster);
                    break;
                // The Final screen draws the last match frame under a stipple. Without a session,
                // it shows the arena backdrop instead.
                case Screen.Final:
                    if (session != null)
                    {
                        session.Draw();
                        Dunk98Backdrop.Stipple(session.Renderer.Raster);
                        Upload(session.Renderer.Raster);
                    }
                    else
                    {
                        backdrop.Arena(0, crowdFrame);
                        backdrop.Stipple();
                        Upload(backdrop.Raster);
                    }
                    break;
                case Screen.Shareware:
                    backdrop.Flat(new Color32(12, 16, 48, 255));
                    Upload(backdrop.Raster);
                    break;
                default:
                    // Covers Options, Controls, TeamSelect and PreMatch, as well as Match when
                    // there is no session.
                    backdrop.Arena(screen == Screen.TeamSelect ? 2 : 0, crowdFrame);
                    backdrop.Stipple();
                    Upload(backdrop.Raster);
                    break;
            }
        }

        private void Upload(Dunk98Raster raster)
        {
            // Skipped when there is no texture or when a raster's width differs from the
            // texture's, for example one made before a resize.
            if (frameTexture == null || raster.Width != frameWidth)
            {
                return;
            }

            raster.CopyScaled(uploadBuffer, 1, true);
            frameTexture.SetPixels32(uploadBuffer);
            // Sends the pixels to the GPU without building mipmaps.
            frameTexture.Apply(updateMipmaps: false);
        }
        #endregion
    }
}
