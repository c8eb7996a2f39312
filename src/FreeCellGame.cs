using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Deterministic, UI-independent FreeCell rules. Cards use the Solitaire ids, every card lies
    /// face up, and deal numbers 1..32000 each give one fixed deal.
    /// </summary>
    public sealed class FreeCellGame
    {
        public const int CellCount = 4;
        public const int FoundationCount = 4;
        public const int ColumnCount = 8;
        public const int MinDealNumber = 1;
        public const int MaxDealNumber = 32000;
        /// <summary>
        /// When the undo list is full, the oldest snapshot is dropped.
        /// </summary>
        public const int MaxUndoSteps = 500;

        readonly List<int>[] cells = new List<int>[CellCount];
        readonly List<int>[] foundations = new List<int>[FoundationCount];
        readonly List<int>[] columns = new List<int>[ColumnCount];
        readonly List<List<int>[]> undo = new List<List<int>[]>();

        /// <summary>Deals the numbered game; numbers outside 1..32000 are clamped into it.</summary>
        public FreeCellGame(int dealNumber)
        {
            DealNumber = Math.Max(MinDealNumber, Math.Min(MaxDealNumber, dealNumber));
            for (int i = 0; i < CellCount; i++)
                cells[i] = new List<int>(1);
            for (int i = 0; i < FoundationCount; i++)
                foundations[i] = new List<int>(SolitaireCard.RanksPerSuit);
            for (int i = 0; i < ColumnCount; i++)
                columns[i] = new List<int>(SolitaireCard.Count);
            Deal(DealNumber);
        }

        public int DealNumber { get; }
        public int Moves { get; private set; }

        /// <summary>Increases after every committed state change, including undo.</summary>
        public int Version { get; private set; }

        /// <summary>Cards not yet on a foundation; 0 means the deal is won.</summary>
        public int CardsLeft
        {
            get
            {
                int count = SolitaireCard.Count;
                for (int i = 0; i < FoundationCount; i++)
                    count -= foundations[i].Count;

                return count;
            }
        }

        public bool IsWon { get { return CardsLeft == 0; } }

        /// <summary>
        /// A won game cannot be undone, so a win stays final once it is settled.
        /// </summary>
        public bool CanUndo { get { return undo.Count > 0 && !IsWon; } }

        public IReadOnlyList<int> GetCards(FreeCellPile pile)
        {
            List<int> cards = GetList(pile);
            return cards != null ? cards : (IReadOnlyList<int>)Array.Empty<int>();
        }

        /// <summary>
        /// A free cell gives its card; a column gives the chosen card and everything below it when
        /// they form a descending run of alternating colours short enough to move. Foundation cards
        /// stay where they are.
        /// </summary>
        public bool CanPickUp(FreeCellPile pile, int index)
        {
            IReadOnlyList<int> cards = GetCards(pile);
            if (IsWon || index < 0 || index >= cards.Count)
                return false;

            switch (pile.Kind)
            {
                case FreeCellPileKind.Cell:
                    return true;
                case FreeCellPileKind.Column:
                    return IsRun(cards, index) && cards.Count - index <= GetMaxRun(false);
                default:
                    return false;
            }
        }

        public bool CanMove(FreeCellPile from, int index, FreeCellPile to)
        {
            if (from.Equals(to) || !CanPickUp(from, index) || GetList(to) == null)
                return false;

            IReadOnlyList<int> source = GetCards(from);
            int card = source[index];
            int count = source.Count - index;
            List<int> target = GetList(to);

            switch (to.Kind)
            {
                case FreeCellPileKind.Cell:
                    return count == 1 && target.Count == 0;
                case FreeCellPileKind.Foundation:
                    // Foundations build up by suit from the ace, as in Klondike.
                    return count == 1 && SolitaireGame.CanPlaceOnFoundation(card, target);
                default:
                    if (target.Count == 0)
                        return count <= GetMaxRun(true);

                    int top = target[target.Count - 1];
                    return SolitaireCard.IsRed(top) != SolitaireCard.IsRed(card)
                        && SolitaireCard.GetRank(card) == SolitaireCard.GetRank(top) - 1;
            }
        }

        public bool TryMove(FreeCellPile from, int index, FreeCellPile to)
        {
            if (!CanMove(from, index, to))
                return false;

            PushUndo();
            List<int> source = GetList(from);
            List<int> target = GetList(to);
            // Cards are copied top to bottom and then removed, so the moved run keeps its order.
            for (int i = index; i < source.Count; i++)
                target.Add(source[i]);
            source.RemoveRange(index, source.Count - index);
            Changed();
            return true;
        }

        /// <summary>
        /// Sends the pile's last card to a foundation that takes it, or else from a column to the
        /// first empty free cell.
        /// </summary>
        public bool TryQuickMove(FreeCellPile from)
        {
            IReadOnlyList<int> cards = GetCards(from);
            int index = cards.Count - 1;
            if (index < 0)
                return false;

            for (int i = 0; i < FoundationCount; i++)
            {
                if (TryMove(from, index, FreeCellPile.Foundation(i)))
                    return true;
            }

            if (from.Kind != FreeCellPileKind.Column)
                return false;

            for (int i = 0; i < CellCount; i++)
            {
                if (TryMove(from, index, FreeCellPile.Cell(i)))
                    return true;
            }

            return false;
        }

        public bool Undo()
        {
            if (!CanUndo)
                return false;

            List<int>[] snapshot = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            List<int>[] piles = AllPiles();
            for (int i = 0; i < piles.Length; i++)
            {
                piles[i].Clear();
                piles[i].AddRange(snapshot[i]);
            }

            Changed();
            return true;
        }

        /// <summary>
        /// The longest run that can move through the free cells and empty columns one card at a
        /// time: (free cells + 1) doubled for each empty column that is not the target.
        /// </summary>
        int GetMaxRun(bool toEmptyColumn)
        {
            int freeCells = 0;
            for (int i = 0; i < CellCount; i++)
            {
                if (cells[i].Count == 0)
                    freeCells++;
            }

            int emptyColumns = 0;
            for (int i = 0; i < ColumnCount; i++)
            {
                if (columns[i].Count == 0)
                    emptyColumns++;
            }

            if (toEmptyColumn)
                emptyColumns = Math.Max(0, emptyColumns - 1);

            return (freeCells + 1) << emptyColumns;
        }

        static bool IsRun(IReadOnlyList<int> cards, int index)
        {
            for (int i = index + 1; i < cards.Count; i++)
            {
                int upper = cards[i - 1];
                int card = cards[i];
                if (SolitaireCard.IsRed(upper) == SolitaireCard.IsRed(card)
                    || SolitaireCard.GetRank(card) != SolitaireCard.GetRank(upper) - 1)
                    return false;
            }

            return true;
        }

        List<int> GetList(FreeCellPile pile)
        {
            switch (pile.Kind)
            {
                case FreeCellPileKind.Cell:
                    return pile.Index >= 0 && pile.Index < CellCount ? cells[pile.Index] : null;
                case FreeCellPileKind.Foundation:
                    return pile.Index >= 0 && pile.Index < FoundationCount ? foundations[pile.Index] : null;
                case FreeCellPileKind.Column:
                    return pile.Index >= 0 && pile.Index < ColumnCount ? columns[pile.Index] : null;
                default:
                    return null;
            }
        }

        List<int>[] AllPiles()
        {
            List<int>[] piles = new List<int>[CellCount + FoundationCount + ColumnCount];
            cells.CopyTo(piles, 0);
            foundations.CopyTo(piles, CellCount);
            columns.CopyTo(piles, CellCount + FoundationCount);
            return piles;
        }

        void PushUndo()
        {
            if (undo.Count >= MaxUndoSteps)
                undo.RemoveAt(0);

            List<int>[] piles = AllPiles();
            List<int>[] snapshot = new List<int>[piles.Length];
            for (int i = 0; i < piles.Length; i++)
                snapshot[i] = new List<int>(piles[i]);
            undo.Add(snapshot);
        }

        void Changed()
        {
            Moves++;
            Version++;
        }

        /// <summary>
        /// The numbered deal: a linear congruential generator seeded with the deal number picks
        /// each card from a deck ordered ace to king, clubs, diamonds, hearts, spades within each
        /// rank, and the picks go round the eight columns in turn.
        /// </summary>
        void Deal(int dealNumber)
        {
            List<int> deck = new List<int>(SolitaireCard.Count);
            for (int i = 0; i < SolitaireCard.Count; i++)
                deck.Add((i % 4) * SolitaireCard.RanksPerSuit + i / 4);

            uint seed = (uint)dealNumber;
            for (int dealt = 0; dealt < SolitaireCard.Count; dealt++)
            {
                seed = unchecked(seed * 214013u + 2531011u);
                int left = deck.Count;
                int pick = (int)((seed >> 16) & 0x7fff) % left;
                int card = deck[pick];
                deck[pick] = deck[left - 1];
                deck.RemoveAt(left - 1);
                columns[dealt % ColumnCount].Add(card);
            }
        }
    }
}
