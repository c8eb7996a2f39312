using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class SolitaireGameTests
    {
        [Fact]
        public void DealFillsTheTableauAndTheStock()
        {
            SolitaireGame game = new SolitaireGame(42);
            int tableau = 0;
            for (int i = 0; i < SolitairePile.TableauCount; i++)
            {
                IReadOnlyList<int> pile = game.GetCards(SolitairePile.Tableau(i));
                Assert.Equal(i + 1, pile.Count);
                Assert.True(game.IsFaceUp(pile[pile.Count - 1]));
                tableau += pile.Count;
            }

            Assert.Equal(28, tableau);
            Assert.Equal(24, game.GetCards(SolitairePile.Stock).Count);
            Assert.True(game.Draw());
            Assert.Single(game.GetCards(SolitairePile.Waste));
        }

        [Fact]
        public void FoundationsBuildBySuitUpToAWin()
        {
            // Every suit's ace to queen is home; the four kings wait on the tableau.
            var foundations = new IReadOnlyList<int>[4];
            var tableau = new IReadOnlyList<int>[7];
            for (int suit = 0; suit < 4; suit++)
            {
                var cards = new List<int>();
                for (int rank = 1; rank <= 12; rank++)
                {
                    cards.Add(suit * SolitaireCard.RanksPerSuit + rank - 1);
                }

                foundations[suit] = cards;
                tableau[suit] = new[] { suit * SolitaireCard.RanksPerSuit + 12 };
            }

            SolitaireGame game = SolitaireGame.FromLayout(null, null, foundations, tableau, null);
            // A king of clubs does not go on the diamonds.
            Assert.False(game.TryMove(SolitairePile.Tableau(0), 0, SolitairePile.Foundation(1)));
            for (int suit = 0; suit < 4; suit++)
            {
                Assert.True(game.TryMoveToFoundation(SolitairePile.Tableau(suit)));
            }

            Assert.True(game.IsWon);
            Assert.False(game.CanUndo);
        }

        [Theory]
        [InlineData(0, 1, 0, false)]
        [InlineData(13, 1, 1, true)]
        [InlineData(38, 13, 2, true)]
        [InlineData(51, 13, 3, false)]
        public void CardIdsFollowTheThemeFaceOrder(int card, int rank, int suit, bool red)
        {
            Assert.Equal(rank, SolitaireCard.GetRank(card));
            Assert.Equal(suit, SolitaireCard.GetSuit(card));
            Assert.Equal(red, SolitaireCard.IsRed(card));
        }
    }
}
