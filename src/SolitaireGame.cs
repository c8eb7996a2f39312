/*
 * Models one Klondike deal as lists of card ids, one per pile, plus a face-up flag for each card.
 * A deal can be built from a seed, from an explicit deck or from a full layout. Draw and TryMove
 * first check legality through CanPickUp, CanMove and the two placement checks. They then push a
 * Snapshot of every pile, the face-up flags and the redeal count onto a bounded undo list, change
 * the piles, and call Changed. Undo pops that snapshot back instead. GetCards hands out the same
 * lists the rules read, so callers see live state.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Deterministic, UI-independent Klondike rules.
    /// Cards are 0-based ids with four suits of thirteen ranks.
    /// The draw count and pass limit make three-card Vegas possible without a separate model.
    /// </summary>
    public sealed class SolitaireGame
    {
        /// <summary>
        /// The deal gives tableau pile i exactly i + 1 cards, 28 in all, which leaves 24 cards for
        /// the stock.
        /// </summary>
        public const int TableauCount = 7;
        public const int FoundationCount = 4;
        /// <summary>
        /// PushUndo drops the oldest snapshot once this many are held, so undo depth is bounded.
        /// </summary>
        public const int MaxUndoSteps = 500;

        /// <summary>
        /// The top of the stock is the last element, and Draw takes cards from the end.
        /// </summary>
        readonly List<int> stock = new List<int>();
        readonly List<int> waste = new List<int>();
        readonly List<int>[] foundations = new List<int>[FoundationCount];
        readonly List<int>[] tableau = new List<int>[TableauCount];
        /// <summary>
        /// Indexed by card id rather than by position, so a card keeps its flag as it moves between
        /// piles.
        /// </summary>
        readonly bool[] faceUp = new bool[SolitaireCard.Count];
        readonly List<Snapshot> undo = new List<Snapshot>();

        /// <summary>
        /// Deals with draw one and unlimited passes through the deck constructor.
        /// </summary>
        public SolitaireGame(int seed)
            : this(Shuffle(seed))
        {
        }

        /// <summary>Shuffles the deck from the seed and deals with the given draw count and pass limit.</summary>
        public SolitaireGame(int seed, int drawCount, int maxPasses)
            : this(Shuffle(seed), drawCount, maxPasses)
        {
        }

        public SolitaireGame(IReadOnlyList<int> deck)
            : this(deck, 1, 0)
        {
        }

        public SolitaireGame(IReadOnlyList<int> deck, int drawCount, int maxPasses)
            : this(drawCount, maxPasses)
        {
            // Rejects anything but a permutation of all card ids before any card is placed.
            ValidateDeck(deck);

            int cursor = 0;
            // Each pass deals one card to this pile and to every pile to its right, so pass p
            // finishes pile p with p + 1 cards; pass 0, for example, gives one card to each of the
            // seven piles and completes pile 0.
            for (int pile = 0; pile < TableauCount; pile++)
            {
                for (int row = pile; row < TableauCount; row++)
                    tableau[row].Add(deck[cursor++]);

                List<int> cards = tableau[pile];
                // Only the last card dealt to the finished pile turns face up, since later passes
                // never add to it.
                faceUp[cards[cards.Count - 1]] = true;
            }

            // The remaining 24 cards go to the stock in deck order, so deck[51] ends on top and is
            // drawn first.
            while (cursor < deck.Count)
                stock.Add(deck[cursor++]);
        }

        /// <summary>
        /// Clamps the settings before the piles exist: a draw count below 1 becomes 1, and a
        /// negative pass limit becomes 0, which means unlimited.
        /// </summary>
        SolitaireGame(int drawCount, int maxPasses)
        {
            DrawCount = Math.Max(1, drawCount);
            MaxPasses = Math.Max(0, maxPasses);
            InitPiles();
        }

        public int DrawCount { get; }
        public int MaxPasses { get; }
        public int Redeals { get; private set; }
        /// <summary>
        /// A limit of n allows n - 1 redeals: with 3 passes, redeals are allowed while Redeals is 0
        /// or 1, which gives three trips through the stock.
        /// </summary>
        public bool CanRedeal { get { return MaxPasses <= 0 || Redeals < MaxPasses - 1; } }
        public int FoundationCardCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < FoundationCount; i++)
                    count += foundations[i].Count;

                return count;
            }
        }
        /// <summary>
        /// Counts draws, redeals, moves and undos alike, since all of them go through Changed; an
        /// undo raises this count rather than restoring it.
        /// </summary>
        public int Moves { get; private set; }
        public double ElapsedSeconds { get; private set; }

        /// <summary>Increases after every committed state change, including undo.</summary>
        public int Version { get; private set; }
        /// <summary>
        /// The AdvanceTime clock stays at zero until the first counted action.
        /// </summary>
        public bool HasStarted { get { return Moves > 0; } }
        /// <summary>
        /// A won game cannot be undone, so a won state is final.
        /// </summary>
        public bool CanUndo { get { return undo.Count > 0 && !IsWon; } }
        public bool IsWon
        {
            get
            {
                for (int i = 0; i < FoundationCount; i++)
                {
                    if (foundations[i].Count != SolitaireCard.RanksPerSuit)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Builds a state from explicit piles. Waste, foundation and tableau top cards are face up;
        /// faceUpCards turns further cards face up.
        /// </summary>
        public static SolitaireGame FromLayout(IReadOnlyList<int> stockCards, IReadOnlyList<int> wasteCards,
            IReadOnlyList<int>[] foundationCards, IReadOnlyList<int>[] tableauCards, IEnumerable<int> faceUpCards,
            int drawCount = 1, int maxPasses = 0)
        {
            // The private constructor deals nothing, so all piles and the undo list start empty.
            SolitaireGame game = new SolitaireGame(drawCount, maxPasses);
            // Shared across every pile, so AddCards rejects a card that is listed in two different
            // piles.
            bool[] seen = new bool[SolitaireCard.Count];

            game.AddCards(game.stock, stockCards, seen);
            game.AddCards(game.waste, wasteCards, seen);
            // A null or short array leaves the missing foundations, and likewise the tableau piles
            // below, empty.
            for (int i = 0; i < FoundationCount; i++)
                game.AddCards(game.foundations[i], foundationCards != null && i < foundationCards.Length ? foundationCards[i] : null, seen);
            for (int i = 0; i < TableauCount; i++)
                game.AddCards(game.tableau[i], tableauCards != null && i < tableauCards.Length ? tableauCards[i] : null, seen);

            // Combined with the duplicate check in AddCards, this forces the layout to be an exact
            // partition of the deck.
            for (int card = 0; card < SolitaireCard.Count; card++)
            {
                if (!seen[card])
                    throw new ArgumentException("Layout is missing card " + card + ".");
            }

            // Stock and tableau cards stay face down unless faceUpCards lists them, apart from
            // each tableau top, which is turned up below.
            foreach (int card in game.waste)
                game.faceUp[card] = true;
            for (int foundation = 0; foundation < FoundationCount; foundation++)
            {
                foreach (int card in game.foundations[foundation])
                    game.faceUp[card] = true;
            }
            if (faceUpCards != null)
            {
                foreach (int card in faceUpCards)
                {
                    // Out-of-range ids in faceUpCards are ignored rather than rejected.
                    if (card >= 0 && card < SolitaireCard.Count)
                        game.faceUp[card] = true;
                }
            }
            for (int pile = 0; pile < TableauCount; pile++)
                game.FlipTop(pile);

            return game;
        }

        /// <summary>
        /// Returns the live list, not a copy; an unknown kind or an out-of-range index yields an
        /// empty array.
        /// </summary>
        public IReadOnlyList<int> GetCards(SolitairePile pile)
        {
            switch (pile.Kind)
            {
                case SolitairePileKind.Stock: return stock;
                case SolitairePileKind.Waste: return waste;
                case SolitairePileKind.Foundation:
                    return pile.Index >= 0 && pile.Index < FoundationCount ? foundations[pile.Index] : Array.Empty<int>();
                case SolitairePileKind.Tableau:
                    return pile.Index >= 0 && pile.Index < TableauCount ? tableau[pile.Index] : Array.Empty<int>();
                default:
                    return Array.Empty<int>();
            }
        }

        public bool IsFaceUp(int card)
        {
            return card >= 0 && card < SolitaireCard.Count && faceUp[card];
        }

        /// <summary>
        /// Ignores time before the first action, after a win, and any step that is non-positive,
        /// NaN or infinite.
        /// </summary>
        public void AdvanceTime(double seconds)
        {
            if (!HasStarted || IsWon || seconds <= 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
                return;

            ElapsedSeconds += seconds;
        }

        public bool Draw()
        {
            // Fails when nothing can change: the stock is empty and there is either no waste to
            // turn over or no redeal left.
            if (IsWon || (stock.Count == 0 && (waste.Count == 0 || !CanRedeal)))
                return false;

            PushUndo();
            if (stock.Count > 0)
            {
                // Moves up to DrawCount cards one at a time. With three-card draw and two cards
                // left, only two move, and the last card moved becomes the waste top.
                for (int drawn = 0; drawn < DrawCount && stock.Count > 0; drawn++)
                {
                    int last = stock.Count - 1;
                    int card = stock[last];
                    stock.RemoveAt(last);
                    faceUp[card] = true;
                    waste.Add(card);
                }
            }
            else
            {
                // An empty stock with cards in the waste means a redeal, which uses up one pass.
                Redeals++;
                // Walking the waste from its top down puts the first card drawn back on top of the
                // stock, so the next pass draws the same cards in the same order, face down again.
                for (int i = waste.Count - 1; i >= 0; i--)
                {
                    int card = waste[i];
                    faceUp[card] = false;
                    stock.Add(card);
                }
                waste.Clear();
            }

            Changed();
            return true;
        }

        /// <summary>
        /// Stock cards can never be picked up. Waste and foundation piles allow only their top
        /// card, while a tableau allows any face-up card together with every card above it.
        /// </summary>
        public bool CanPickUp(SolitairePile pile, int index)
        {
            IReadOnlyList<int> cards = GetCards(pile);
            if (IsWon || index < 0 || index >= cards.Count)
                return false;

            switch (pile.Kind)
            {
                case SolitairePileKind.Waste:
                case SolitairePileKind.Foundation:
                    return index == cards.Count - 1;
                case SolitairePileKind.Tableau:
                    return faceUp[cards[index]];
                default:
                    return false;
            }
        }

        public bool CanMove(SolitairePile from, int index, SolitairePile to)
        {
            // CanPickUp also bounds the index, so source[index] below is in range.
            if (from.Equals(to) || !CanPickUp(from, index))
                return false;

            IReadOnlyList<int> source = GetCards(from);
            int card = source[index];
            // The moved run is the picked card and everything above it; a foundation accepts only
            // a run of one card.
            int count = source.Count - index;
            IReadOnlyList<int> target = GetCards(to);

            switch (to.Kind)
            {
                case SolitairePileKind.Foundation:
                    return to.Index >= 0 && to.Index < FoundationCount && count == 1 && CanPlaceOnFoundation(card, target);
                case SolitairePileKind.Tableau:
                    // Only the bottom card of the run is checked against the target; the cards
                    // above it move as they lie.
                    return to.Index >= 0 && to.Index < TableauCount && CanPlaceOnTableau(card, target);
                default:
                    return false;
            }
        }

        public bool TryMove(SolitairePile from, int index, SolitairePile to)
        {
            if (!CanMove(from, index, to))
                return false;

            PushUndo();
            // GetList does no range check of its own; CanMove has already confirmed both pile
            // indices.
            List<int> source = GetList(from);
            List<int> target = GetList(to);
            // Appends in source order so the run keeps its sequence, then cuts it from the source.
            for (int i = index; i < source.Count; i++)
                target.Add(source[i]);
            source.RemoveRange(index, source.Count - index);
            // Turns the newly exposed tableau card face up within the same undo step.
            if (from.Kind == SolitairePileKind.Tableau)
                FlipTop(from.Index);

            Changed();
            return true;
        }

        /// <summary>First legal foundation for the pile's top card; empty foundations are ordered by index.</summary>
        public int FindFoundationFor(SolitairePile from)
        {
            IReadOnlyList<int> cards = GetCards(from);
            // A foundation source returns -1 even though its top card can be picked up, and the
            // stock fails CanPickUp.
            if (cards.Count == 0 || !CanPickUp(from, cards.Count - 1) || from.Kind == SolitairePileKind.Foundation)
                return -1;

            int card = cards[cards.Count - 1];
            int emptyFoundation = -1;
            // Non-empty foundations are tried first, and an empty one is only remembered.
            for (int foundation = 0; foundation < FoundationCount; foundation++)
            {
                if (foundations[foundation].Count == 0)
                {
                    if (emptyFoundation < 0)
                        emptyFoundation = foundation;
                }
                else if (CanPlaceOnFoundation(card, foundations[foundation]))
                {
                    return foundation;
                }
            }

            // Only an ace can start an empty foundation, and it takes the lowest-index one: with
            // foundations 1 and 3 empty, an ace goes to 1.
            return SolitaireCard.GetRank(card) == 1 ? emptyFoundation : -1;
        }

        public bool TryMoveToFoundation(SolitairePile from)
        {
            int foundation = FindFoundationFor(from);
            // The top card sits at Count - 1, and TryMove checks legality again and records the
            // undo step.
            return foundation >= 0 && TryMove(from, GetCards(from).Count - 1, SolitairePile.Foundation(foundation));
        }

        public bool Undo()
        {
            if (!CanUndo)
                return false;

            // Restores the latest snapshot in place. Moves and ElapsedSeconds are not restored,
            // and Changed then counts the undo itself.
            Snapshot snapshot = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            snapshot.Restore(this);
            Changed();
            return true;
        }

        internal static bool CanPlaceOnFoundation(int card, IReadOnlyList<int> foundation)
        {
            // Foundations are not tied to a suit: any ace starts any empty one, and each later
            // card must match that suit and be one rank higher.
            if (foundation.Count == 0)
                return SolitaireCard.GetRank(card) == 1;

            int top = foundation[foundation.Count - 1];
            return SolitaireCard.GetSuit(top) == SolitaireCard.GetSuit(card)
                && SolitaireCard.GetRank(card) == SolitaireCard.GetRank(top) + 1;
        }

        bool CanPlaceOnTableau(int card, IReadOnlyList<int> pile)
        {
            // Only a king (rank 13) may fill an empty tableau pile.
            if (pile.Count == 0)
                return SolitaireCard.GetRank(card) == 13;

            int top = pile[pile.Count - 1];
            // The target top must be face up, of the other colour and one rank higher: a red 7
            // accepts a black 6.
            return faceUp[top] && SolitaireCard.IsRed(top) != SolitaireCard.IsRed(card)
                && SolitaireCard.GetRank(card) == SolitaireCard.GetRank(top) - 1;
        }

        List<int> GetList(SolitairePile pile)
        {
            switch (pile.Kind)
            {
                case SolitairePileKind.Stock: return stock;
                case SolitairePileKind.Waste: return waste;
                case SolitairePileKind.Foundation: return foundations[pile.Index];
                default: return tableau[pile.Index];
            }
        }

        void FlipTop(int pile)
        {
            List<int> cards = tableau[pile];
            if (cards.Count > 0)
                faceUp[cards[cards.Count - 1]] = true;
        }

        void Changed()
        {
            Moves++;
            Version++;
        }

        void PushUndo()
        {
            // RemoveAt(0) shifts every remaining snapshot down, keeping at most MaxUndoSteps
            // entries.
            if (undo.Count >= MaxUndoSteps)
                undo.RemoveAt(0);
            undo.Add(new Snapshot(this));
        }

        void InitPiles()
        {
            for (int i = 0; i < FoundationCount; i++)
                foundations[i] = new List<int>(SolitaireCard.RanksPerSuit);
            for (int i = 0; i < TableauCount; i++)
                tableau[i] = new List<int>(TableauCount + SolitaireCard.RanksPerSuit);
        }

        void AddCards(List<int> target, IReadOnlyList<int> cards, bool[] seen)
        {
            if (cards == null)
                return;

            for (int i = 0; i < cards.Count; i++)
            {
                int card = cards[i];
                // Out-of-range or repeated ids throw an ArgumentException.
                if (card < 0 || card >= SolitaireCard.Count || seen[card])
                    throw new ArgumentException("Layout has an invalid or repeated card: " + card + ".");

                seen[card] = true;
                target.Add(card);
            }
        }

        static void ValidateDeck(IReadOnlyList<int> deck)
        {
            // The deck must have exactly SolitaireCard.Count entries, each a distinct id in range,
            // so it forms a permutation.
            if (deck == null || deck.Count != SolitaireCard.Count)
                throw new ArgumentException("A Solitaire deck needs exactly 52 cards.");

            bool[] seen = new bool[SolitaireCard.Count];
            for (int i = 0; i < deck.Count; i++)
            {
                int card = deck[i];
                if (card < 0 || card >= SolitaireCard.Count || seen[card])
                    throw new ArgumentException("A Solitaire deck has an invalid or repeated card: " + card + ".");

                seen[card] = true;
            }
        }

        static int[] Shuffle(int seed)
        {
            int[] deck = new int[SolitaireCard.Count];
            for (int i = 0; i < deck.Length; i++)
                deck[i] = i;

            Random rng = new Random(seed);
            // A Fisher-Yates shuffle: each position, from the end, swaps with a random index at or
            // before it. The same seed repeats the deck for a given System.Random implementation.
            for (int i = deck.Length - 1; i > 0; i--)
            {
                int other = rng.Next(i + 1);
                int tmp = deck[i];
                deck[i] = deck[other];
                deck[other] = tmp;
            }

            return deck;
        }

        /// <summary>
        /// Holds a full copy of the board and the redeal count; Moves, Version and ElapsedSeconds
        /// are not part of it.
        /// </summary>
        sealed class Snapshot
        {
            readonly int[] stock;
            readonly int[] waste;
            readonly int[][] foundations = new int[FoundationCount][];
            readonly int[][] tableau = new int[TableauCount][];
            readonly bool[] faceUp;
            readonly int redeals;

            public Snapshot(SolitaireGame game)
            {
                redeals = game.Redeals;
                stock = game.stock.ToArray();
                waste = game.waste.ToArray();
                for (int i = 0; i < FoundationCount; i++)
                    foundations[i] = game.foundations[i].ToArray();
                for (int i = 0; i < TableauCount; i++)
                    tableau[i] = game.tableau[i].ToArray();
                faceUp = (bool[])game.faceUp.Clone();
            }

            public void Restore(SolitaireGame game)
            {
                // Clears and refills the existing lists rather than replacing them, so lists
                // already returned by GetCards remain the game's own.
                Copy(stock, game.stock);
                Copy(waste, game.waste);
                for (int i = 0; i < FoundationCount; i++)
                    Copy(foundations[i], game.foundations[i]);
                for (int i = 0; i < TableauCount; i++)
                    Copy(tableau[i], game.tableau[i]);
                // Copied element by element, because the game's faceUp field is readonly and
                // cannot be swapped.
                Array.Copy(faceUp, game.faceUp, faceUp.Length);
                game.Redeals = redeals;
            }

            static void Copy(int[] source, List<int> target)
            {
                target.Clear();
                target.AddRange(source);
            }
        }
    }
}
