/*
 * Holds the current SolitaireGame, routes player actions to it, and pays out when a deal is won
 * or, in Vegas mode, when a deal ends. Every successful action passes through After into
 * SettleIfWon, where the paidGame reference limits each game object to one payout. A Vegas score
 * is five per foundation card minus the ante, and EndVegasDeal turns a positive score into seconds
 * of basis income. It records the game in vegasSettledGame, so switching modes, dealing anew and
 * winning cannot settle the same deal twice.
 */
using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>Runtime owner of the current deal, scoring mode, FreeCell, rewards, and Vegas scoring.</summary>
    public sealed class SolitaireService
    {
        /// <summary>
        /// A classic win pays this many seconds of basis income.
        /// </summary>
        public const int RewardPotentialSeconds = 300;
        /// <summary>
        /// Each Vegas point is worth 1.5 seconds of basis income.
        /// </summary>
        public const float VegasUnitSeconds = 1.5f;
        public const int VegasAnte = 52;
        public const int VegasCardValue = 5;
        public const int VegasDrawCount = 3;
        public const int VegasPasses = 3;

        const string RewardSource = "Solitaire";
        readonly WalletService wallet;
        readonly Func<BigDouble> basisProvider;
        readonly RuntimeEventDispatcher events;
        SolitaireGame paidGame;
        /// <summary>
        /// The last game whose Vegas result was settled, compared by reference so that each game
        /// object is settled at most once.
        /// </summary>
        SolitaireGame vegasSettledGame;
        int dealCount;

        public SolitaireService(WalletService wallet, PrizeIncomeBasis prizeIncome, RuntimeEventDispatcher events)
        {
            if (wallet == null)
                throw new ArgumentNullException("wallet");
            if (prizeIncome == null)
                throw new ArgumentNullException("prizeIncome");

            this.wallet = wallet;
            this.events = events;
            // The basis is read through this delegate at each payout rather than captured once.
            basisProvider = prizeIncome.GetPerSecond;
            FreeCell = new FreeCellService(wallet, events, basisProvider);
            NewDeal();
        }

        public SolitaireService(WalletService wallet, RuntimeEventDispatcher events, Func<BigDouble> basisProvider)
        {
            this.wallet = wallet ?? throw new ArgumentNullException("wallet");
            this.events = events;
            this.basisProvider = basisProvider ?? throw new ArgumentNullException("basisProvider");
            FreeCell = new FreeCellService(wallet, events, basisProvider);
            NewDeal();
        }

        public SolitaireGame Game { get; private set; }
        public FreeCellService FreeCell { get; }
        public bool HasWin { get { return Game != null && ReferenceEquals(paidGame, Game); } }
        public SolitaireWinResult LastWin { get; private set; }
        public SolitaireScoring Scoring { get; private set; }

        public int VegasScore
        {
            get
            {
                if (Scoring != SolitaireScoring.Vegas || Game == null)
                    return 0;

                return GetVegasScore(Game.FoundationCardCount);
            }
        }

        public BigDouble LastVegasPayout { get; private set; }

        public static int GetVegasScore(int foundationCards)
        {
            // Clamps the count to 0..52, so 0 cards scores -52, 10 scores -2, 11 scores 3 and a
            // full 52 scores 208.
            return -VegasAnte + VegasCardValue * Math.Max(0, Math.Min(VegasAnte, foundationCards));
        }

        public static BigDouble GetVegasPayout(int score, BigDouble basisPerSecond)
        {
            if (score <= 0 || basisPerSecond <= BigDouble.Zero)
                return BigDouble.Zero;

            // A score of 208, for example, pays 312 seconds of basis income.
            return basisPerSecond * new BigDouble(score * (double)VegasUnitSeconds);
        }

        public BigDouble PreviewVegasPayout()
        {
            if (Scoring != SolitaireScoring.Vegas)
                return BigDouble.Zero;

            return GetVegasPayout(VegasScore, basisProvider());
        }

        public void SetScoring(SolitaireScoring scoring)
        {
            if (scoring == Scoring)
                return;

            // The running Vegas deal is settled before the mode changes.
            EndVegasDeal();
            // Marks the outgoing game as settled even when it was not a Vegas deal, so the
            // EndVegasDeal inside StartGame, which already sees the new Scoring, does not score a
            // classic game as Vegas.
            vegasSettledGame = Game;
            Scoring = scoring;
            NewDeal();
        }

        /// <summary>Records the ending Vegas score exactly once and pays only a positive result.</summary>
        public BigDouble EndVegasDeal()
        {
            SolitaireGame game = Game;
            if (Scoring != SolitaireScoring.Vegas || game == null || ReferenceEquals(vegasSettledGame, game))
                return BigDouble.Zero;

            vegasSettledGame = game;
            int score = GetVegasScore(game.FoundationCardCount);
            BigDouble payout = GetVegasPayout(score, basisProvider());
            // A failed Earn counts as no payout, and because the deal stays marked as settled, it
            // is not retried.
            if (payout <= BigDouble.Zero || !wallet.Earn(payout, RewardSource).Succeeded)
                payout = BigDouble.Zero;

            LastVegasPayout = payout;
            if (payout > BigDouble.Zero)
                events?.Publish(new SolitaireVegasPaidOut(payout, score));

            return payout;
        }

        public void NewDeal()
        {
            // The deal counter keeps seeds distinct when Environment.TickCount repeats on quick restarts.
            dealCount++;
            NewDeal(Environment.TickCount * 31 + dealCount);
        }

        public void NewDeal(int seed)
        {
            // Vegas deals draw three cards with three passes; other modes draw one card with
            // unlimited passes.
            StartGame(Scoring == SolitaireScoring.Vegas
                ? new SolitaireGame(seed, VegasDrawCount, VegasPasses)
                : new SolitaireGame(seed));
        }

        /// <summary>Replaces the current game with deterministic test deals or imported game states.</summary>
        public void StartGame(SolitaireGame game)
        {
            if (game == null)
                throw new ArgumentNullException("game");

            EndVegasDeal();            // a no-op if the switch already ended the old Vegas deal
            Game = game;
            // LastWin is cleared, and a game that arrives already won is then settled at once.
            LastWin = default(SolitaireWinResult);
            SettleIfWon();
        }

        public BigDouble PreviewReward()
        {
            BigDouble basis = basisProvider();
            if (!(basis > BigDouble.Zero))
                return BigDouble.Zero;

            // A basis of 2 per second, for example, previews a reward of 600.
            return basis * new BigDouble(RewardPotentialSeconds);
        }

        public bool Draw()
        {
            return After(Game.Draw());
        }

        public bool TryMove(SolitairePile from, int index, SolitairePile to)
        {
            return After(Game.TryMove(from, index, to));
        }

        public bool TryMoveToFoundation(SolitairePile from)
        {
            return After(Game.TryMoveToFoundation(from));
        }

        public bool Undo()
        {
            return After(Game.Undo());
        }

        /// <summary>
        /// Settlement is checked only after an action that actually changed the game.
        /// </summary>
        bool After(bool changed)
        {
            if (changed)
                SettleIfWon();

            return changed;
        }

        void SettleIfWon()
        {
            SolitaireGame game = Game;
            if (game == null || ReferenceEquals(paidGame, game) || !game.IsWon)
                return;

            // Recorded before paying, so a rejected Earn is not retried for this game.
            paidGame = game;
            BigDouble reward;
            bool granted;
            if (Scoring == SolitaireScoring.Vegas)
            {
                // A Vegas win pays through EndVegasDeal, which scores 208 for full foundations; if
                // that deal was already settled, it returns zero and the win is recorded as not
                // granted.
                reward = EndVegasDeal();
                granted = reward > BigDouble.Zero;
            }
            else
            {
                reward = PreviewReward();
                granted = reward > BigDouble.Zero
                    && wallet.Earn(reward, RewardSource).Succeeded;
                if (!granted)
                    reward = BigDouble.Zero;
            }

            // LastWin and the event are produced even when nothing was granted, with Reward then
            // zero.
            LastWin = new SolitaireWinResult(reward, granted, game.Moves, game.ElapsedSeconds);
            events?.Publish(new SolitaireGameWon(reward, granted, game.Moves, game.ElapsedSeconds));
        }
    }
}
