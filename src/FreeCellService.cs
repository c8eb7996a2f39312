/*
 * Holds the current FreeCell deal, passes moves and undos to it, and pays a wallet reward the
 * first time a deal number is won. Each successful TryMove, TryQuickMove or Undo runs through
 * After and then SettleIfWon. wonGame remembers which game object has already been settled.
 * paidDeals keeps paid deal numbers across new deals, so winning a paid deal again records a zero
 * reward. NewDeal clears LastWin but keeps paidDeals.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Runtime owner of the current FreeCell deal and its reward. Each deal number pays once; a
    /// later win of the same deal is recorded but not paid again.
    /// </summary>
    public sealed class FreeCellService
    {
        /// <summary>
        /// A win pays 300 seconds of the basis income, as a normal Solitaire win does.
        /// </summary>
        public const int RewardPotentialSeconds = SolitaireService.RewardPotentialSeconds;

        const string RewardSource = "FreeCell";
        readonly WalletService wallet;
        readonly RuntimeEventDispatcher events;
        readonly Func<BigDouble> basisProvider;
        /// <summary>
        /// Holds only deal numbers whose reward the wallet accepted.
        /// </summary>
        readonly HashSet<int> paidDeals = new HashSet<int>();
        readonly Random random = new Random();
        /// <summary>
        /// Compared by reference, so a fresh FreeCellGame with an already won deal number can still
        /// be settled.
        /// </summary>
        FreeCellGame wonGame;

        public FreeCellService(WalletService wallet, RuntimeEventDispatcher events, Func<BigDouble> basisProvider)
        {
            this.wallet = wallet ?? throw new ArgumentNullException("wallet");
            this.events = events;
            this.basisProvider = basisProvider ?? throw new ArgumentNullException("basisProvider");
            // Game is set before the constructor returns, and the move methods rely on it being
            // there.
            NewRandomDeal();
        }

        public FreeCellGame Game { get; private set; }

        public bool HasWin { get { return Game != null && ReferenceEquals(wonGame, Game); } }
        public FreeCellWinResult LastWin { get; private set; }

        public bool IsDealPaid(int dealNumber)
        {
            return paidDeals.Contains(dealNumber);
        }

        public BigDouble PreviewReward()
        {
            BigDouble basis = basisProvider();
            // A basis that is zero, negative or otherwise not above zero gives no reward; a basis
            // of 2 gives 2 × 300 = 600.
            if (!(basis > BigDouble.Zero))
                return BigDouble.Zero;

            return basis * new BigDouble(RewardPotentialSeconds);
        }

        public void NewRandomDeal()
        {
            // Random.Next excludes its upper bound, so the +1 makes MaxDealNumber possible.
            NewDeal(random.Next(FreeCellGame.MinDealNumber, FreeCellGame.MaxDealNumber + 1));
        }

        public void NewDeal(int dealNumber)
        {
            Game = new FreeCellGame(dealNumber);
            LastWin = default(FreeCellWinResult);
        }

        public bool TryMove(FreeCellPile from, int index, FreeCellPile to)
        {
            return After(Game.TryMove(from, index, to));
        }

        public bool TryQuickMove(FreeCellPile from)
        {
            return After(Game.TryQuickMove(from));
        }

        public bool Undo()
        {
            return After(Game.Undo());
        }

        bool After(bool changed)
        {
            if (changed)
                SettleIfWon();

            return changed;
        }

        void SettleIfWon()
        {
            FreeCellGame game = Game;
            // A game already settled stays settled, so undoing and winning again in the same game
            // pays nothing.
            if (game == null || ReferenceEquals(wonGame, game) || !game.IsWon)
                return;

            wonGame = game;
            bool alreadyPaid = paidDeals.Contains(game.DealNumber);
            BigDouble reward = alreadyPaid ? BigDouble.Zero : PreviewReward();
            // If the wallet refuses, the deal stays unpaid so a later win can pay it, and LastWin
            // reports zero.
            bool granted = reward > BigDouble.Zero
                && wallet.Earn(reward, RewardSource).Succeeded;
            if (granted)
                paidDeals.Add(game.DealNumber);
            else
                reward = BigDouble.Zero;

            LastWin = new FreeCellWinResult(game.DealNumber, reward, granted, alreadyPaid);
            // With no dispatcher, the win is recorded only in LastWin.
            events?.Publish(new FreeCellGameWon(game.DealNumber, reward, granted));
        }
    }
}
