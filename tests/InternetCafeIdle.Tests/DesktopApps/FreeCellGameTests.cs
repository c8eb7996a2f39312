/*
 * Tests FreeCellGame's dealing and move rules. Numbered deals repeat exactly, a free cell holds
 * one card, and undo reverses a move. Columns accept only the opposite colour one rank lower, and
 * how many cards can be lifted together depends on the free cells left. Cards are the ints built
 * by Card, and piles are named through FreeCellPile's Column, Cell and Foundation.
 */
using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class FreeCellGameTests
    {
        /// <summary>
        /// Encodes a card as suit * RanksPerSuit + rank - 1, with rank counted from 1. So Card(0,
        /// 1) is 0, and Card(1, 2) is RanksPerSuit + 1.
        /// </summary>
        private static int Card(int suit, int rank)
        {
            return suit * SolitaireCard.RanksPerSuit + rank - 1;
        }

        [Fact]
        public void NumberedDealLaysOutTheSameFiftyTwoCardsEveryTime()
        {
            FreeCellGame game = new FreeCellGame(1);
            FreeCellGame again = new FreeCellGame(1);
            var seen = new HashSet<int>();
            // Each column must equal the same column of a second deal 1 and add only unseen cards,
            // so no card appears twice. The first four columns hold seven cards and the rest hold
            // six.
            for (int column = 0; column < FreeCellGame.ColumnCount; column++)
            {
                IReadOnlyList<int> cards = game.GetCards(FreeCellPile.Column(column));
                Assert.Equal(column < 4 ? 7 : 6, cards.Count);
                Assert.Equal(cards, again.GetCards(FreeCellPile.Column(column)));
                foreach (int card in cards)
                {
                    Assert.True(seen.Add(card));
                }
            }

            // Deal 1 opens with the jack of diamonds, two of diamonds, nine of hearts, jack of clubs.
            Assert.Equal(Card(1, 11), game.GetCards(FreeCellPile.Column(0))[0]);
            Assert.Equal(Card(1, 2), game.GetCards(FreeCellPile.Column(1))[0]);
            Assert.Equal(Card(2, 9), game.GetCards(FreeCellPile.Column(2))[0]);
            Assert.Equal(Card(0, 11), game.GetCards(FreeCellPile.Column(3))[0]);
            Assert.Equal(52, game.CardsLeft);
        }

        [Fact]
        public void FreeCellHoldsOneCardAndUndoPutsItBack()
        {
            FreeCellGame game = new FreeCellGame(1);
            FreeCellPile column0 = FreeCellPile.Column(0);
            FreeCellPile column1 = FreeCellPile.Column(1);
            int top = game.GetCards(column0)[6];

            Assert.True(game.TryMove(column0, 6, FreeCellPile.Cell(0)));
            // Index 6 is also the last card of the seven-card second column; it is refused because
            // the cell already holds a card.
            Assert.False(game.TryMove(column1, 6, FreeCellPile.Cell(0)));
            Assert.Equal(new[] { top }, game.GetCards(FreeCellPile.Cell(0)));
            // Foundation cards cannot be picked up, a cell card can.
            Assert.True(game.CanPickUp(FreeCellPile.Cell(0), 0));

            Assert.True(game.Undo());
            Assert.Empty(game.GetCards(FreeCellPile.Cell(0)));
            Assert.Equal(top, game.GetCards(column0)[6]);
            Assert.False(game.CanUndo);
            // A Version of 2 fits one bump for the accepted move and one for the undo. CanUndo is
            // false once the only move has been undone.
            Assert.Equal(2, game.Version);
        }

        [Fact]
        public void ColumnsTakeOnlyTheOppositeColourOneRankLower()
        {
            // Each column's last card is tried against every other column's last card. The
            // expected answer is worked out from colour and rank, so the check does not depend on
            // the layout of deal 617.
            FreeCellGame game = new FreeCellGame(617);
            for (int from = 0; from < FreeCellGame.ColumnCount; from++)
            {
                IReadOnlyList<int> source = game.GetCards(FreeCellPile.Column(from));
                int card = source[source.Count - 1];
                for (int to = 0; to < FreeCellGame.ColumnCount; to++)
                {
                    IReadOnlyList<int> target = game.GetCards(FreeCellPile.Column(to));
                    int top = target[target.Count - 1];
                    bool expected = from != to
                        && SolitaireCard.IsRed(top) != SolitaireCard.IsRed(card)
                        && SolitaireCard.GetRank(card) == SolitaireCard.GetRank(top) - 1;
                    Assert.Equal(expected, game.CanMove(FreeCellPile.Column(from), source.Count - 1, FreeCellPile.Column(to)));
                }

                // Only an ace starts a foundation.
                Assert.Equal(SolitaireCard.GetRank(card) == 1,
                    game.CanMove(FreeCellPile.Column(from), source.Count - 1, FreeCellPile.Foundation(0)));
            }
        }

        [Fact]
        public void RunsLongerThanTheFreeCellsAllowStayPut()
        {
            // The first deal with a column ending in a two-card run.
            FreeCellGame game = null;
            int runColumn = -1;
            // Deals are tried from 1 upward until one has a column whose last two cards already
            // form a run.
            for (int deal = 1; runColumn < 0; deal++)
            {
                game = new FreeCellGame(deal);
                for (int column = 0; column < FreeCellGame.ColumnCount && runColumn < 0; column++)
                {
                    IReadOnlyList<int> cards = game.GetCards(FreeCellPile.Column(column));
                    int upper = cards[cards.Count - 2];
                    int lower = cards[cards.Count - 1];
                    if (SolitaireCard.IsRed(upper) != SolitaireCard.IsRed(lower)
                        && SolitaireCard.GetRank(lower) == SolitaireCard.GetRank(upper) - 1)
                    {
                        runColumn = column;
                    }
                }
            }

            FreeCellPile pile = FreeCellPile.Column(runColumn);
            int runStart = game.GetCards(pile).Count - 2;
            // While every free cell is open, the two-card run can be lifted from its upper card.
            Assert.True(game.CanPickUp(pile, runStart));

            // Filling every free cell leaves room to move one card only.
            for (int cell = 0, column = 0; cell < FreeCellGame.CellCount; column++)
            {
                // column advances on every pass, including the skip, while cell advances only
                // after a move. So each free cell gets the last card of a different column, never
                // from the run's column.
                if (column == runColumn)
                {
                    continue;
                }

                FreeCellPile source = FreeCellPile.Column(column);
                Assert.True(game.TryMove(source, game.GetCards(source).Count - 1, FreeCellPile.Cell(cell++)));
            }

            // With no free cell left, only the bottom card can be lifted, so lifting from the
            // run's upper card is refused.
            Assert.False(game.CanPickUp(pile, runStart));
            Assert.True(game.CanPickUp(pile, runStart + 1));
        }
    }
}
