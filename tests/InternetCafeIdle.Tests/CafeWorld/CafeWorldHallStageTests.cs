/*
 * Builds a hall with four stages at 15, 30, 42 and 51 seats, each owning one room object, and
 * checks which room ApplyHallSeats leaves active. Non-public fields are set by reflection while
 * the root is inactive, and the root is activated afterwards.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The hall shows the largest stage whose seat threshold the hall capacity reaches; the cafe
    /// world lays tables out for the opened stage.
    /// </summary>
    [Collection("Engine")]
    public class CafeWorldHallStageTests
    {
        private static readonly int[] Thresholds = { 15, 30, 42, 51 };

        public CafeWorldHallStageTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "cafe-hall-" + Path.GetRandomFileName()));
        }

        /// <summary>
        /// Both 0 and 29 seats show the 15-seat stage, so the first stage is shown even below its
        /// threshold. 50 seats reach 42 but not 51, and 80 seats show 51.
        /// </summary>
        [Theory]
        [InlineData(0, 0)]
        [InlineData(29, 0)]
        [InlineData(30, 1)]
        [InlineData(50, 2)]
        [InlineData(80, 3)]
        public void HallSeatsShowTheLargestStageReached(int hallSeats, int stageIndex)
        {
            CafeHallStageView hall = CreateHall(out GameObject[] rooms);
            hall.ApplyHallSeats(hallSeats);

            Assert.Equal(Thresholds[stageIndex], hall.OpenedHallSeats);
            for (int i = 0; i < rooms.Length; i++)
            {
                Assert.Equal(i == stageIndex, rooms[i].activeSelf);
            }
        }

        [Fact]
        public void ALoadSnapRaisesANonLiveOpenedStageChange()
        {
            CafeHallStageView hall = CreateHall(out _);
            ICafeHallOpenedStageSource source = hall;
            bool? live = null;
            // live starts as null, so Assert.False below also fails if the event is never raised.
            source.OpenedStageChanged += () => live = source.IsOpenedStageChangeLive;

            // 42 matches the third threshold exactly. Applying seats this way raises a change
            // whose IsOpenedStageChangeLive is false.
            hall.ApplyHallSeats(42);

            Assert.False(live);
            Assert.Equal(42, source.OpenedHallSeats);
        }

        private static CafeHallStageView CreateHall(out GameObject[] rooms)
        {
            var root = new GameObject("Hall");
            root.SetActive(false);
            CafeHallStageView hall = root.AddComponent<CafeHallStageView>();
            rooms = new GameObject[Thresholds.Length];
            var stages = new CafeHallStage[Thresholds.Length];
            for (int i = 0; i < Thresholds.Length; i++)
            {
                rooms[i] = new GameObject("Room" + Thresholds[i]);
                stages[i] = new CafeHallStage();
                Set(stages[i], "hallSeats", Thresholds[i]);
                Set(stages[i], "objects", new[] { rooms[i] });
            }

            Set(hall, "stages", stages);
            root.SetActive(true);
            return hall;
        }

        private static void Set(object target, string field, object value)
        {
            // Looks only at non-public instance fields. If a field is renamed, GetField returns
            // null and SetValue throws.
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
