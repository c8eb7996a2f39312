/*
 * Runs whole RpmRace instances on the Saltcliff track against three CPU cars, stepping them tick
 * by tick, and checks the outcome. The tests cover finish order and places, rival pace by CPU
 * level, that a seed fixes the whole race, that the tick cap ends it, and that the nitro and
 * top-speed cheats act on the right cars. NewRace builds and starts a race. Step gives the
 * player's car either the CPU driver's input or empty input.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The race against three CPU cars, driven as the game drives it.</summary>
    public class RpmRaceTests
    {
        /// <summary>
        /// The CPU driver is built on the same track and car table as the race. The default cap of
        /// 10*60*60 is 36000 ticks, which is ten minutes at the 60 ticks per second that
        /// RunOnNitro's ninety seconds assume.
        /// </summary>
        private static RpmRace NewRace(RpmCpuLevel level, uint seed = 12345u, int capTicks = 10 * 60 * 60)
        {
            var track = RpmTrackSaltcliff.Create();
            var table = new RpmCarTable();
            var race = new RpmRace(track, table, new RpmCpuDriver(track, table),
                new RpmRaceOptions { CpuLevel = level, CapTicks = capTicks });
            race.Start(0, seed);
            return race;
        }

        /// <summary>The player's car takes the CPU driver's input, as the race gives it once the player has finished.</summary>
        private static void Step(RpmRace race, bool playerDrives = true)
        {
            // Outside the Racing phase, or when the player is not driving, the car gets default
            // input with every control released.
            var input = default(RpmInput);
            if (playerDrives && race.Phase == RpmPhase.Racing) race.Driver.Drive(race, race.PlayerIndex, out input);
            race.Step(input);
        }

        private static bool AllFinished(RpmRace race)
        {
            foreach (var car in race.Cars)
            {
                if (!car.Finished) return false;
            }
            return true;
        }

        [Fact]
        public void RaceAgainstThreeCpuCarsRunsToItsResultAndPlacesByFinish()
        {
            var race = NewRace(RpmCpuLevel.Normal);
            while (race.Phase != RpmPhase.Over) Step(race);
            Assert.Equal(RpmRaceOverReason.PlayerFinished, race.OverReason);
            Assert.Equal(3, race.Player.LapsCompleted);

            // The rivals drive on until all are home; the order then follows the finish.
            for (int tick = 0; tick < 9000 && !AllFinished(race); tick++) race.Step(default);
            Assert.True(AllFinished(race));
            // Order lists car indices by position, so the car at Order[place-1] must hold that
            // place as both FinishPlace and live Position, and finish ticks must never decrease
            // down the order.
            for (int place = 1; place <= RpmRace.CarCount; place++)
            {
                RpmCar car = race.Cars[race.Order[place - 1]];
                Assert.Equal(place, car.FinishPlace);
                Assert.Equal(place, car.Position);
                if (place > 1) Assert.True(car.FinishTick >= race.Cars[race.Order[place - 2]].FinishTick);
            }
        }

        [Fact]
        public void HardRivalsLapFasterThanEasyOnes()
        {
            int RivalProgress(RpmCpuLevel level)
            {
                var race = NewRace(level);
                // The player gets no input for 180 + 3600 ticks, so only the rivals make progress.
                // Their summed Progress is truncated to an int, and Hard must beat Easy by more
                // than 100.
                for (int tick = 0; tick < 180 + 60 * 60; tick++) Step(race, playerDrives: false);
                float sum = 0f;
                foreach (var car in race.Cars)
                {
                    if (!car.IsPlayer) sum += car.Progress;
                }
                return (int)sum;
            }

            Assert.True(RivalProgress(RpmCpuLevel.Hard) > RivalProgress(RpmCpuLevel.Easy) + 100);
        }

        [Fact]
        public void SameSeedGivesTheSameRace()
        {
            var a = NewRace(RpmCpuLevel.Hard, 77u);
            var b = NewRace(RpmCpuLevel.Hard, 77u);
            // Both races get the same level and seed and identical inputs from Step, so after 1800
            // ticks their Hash values must match; any unseeded randomness would break this.
            for (int tick = 0; tick < 1800; tick++)
            {
                Step(a);
                Step(b);
            }
            Assert.Equal(a.Hash(), b.Hash());
        }

        [Fact]
        public void TimeCapEndsTheRaceWithThePlayerUnfinished()
        {
            // With a 600-tick cap and no player input the player cannot finish, so the race stops
            // on TimeCap with RaceTicks at exactly 600.
            var race = NewRace(RpmCpuLevel.Normal, capTicks: 600);
            while (race.Phase != RpmPhase.Over) Step(race, playerDrives: false);
            Assert.Equal(RpmRaceOverReason.TimeCap, race.OverReason);
            Assert.False(race.Player.Finished);
            Assert.Equal(600, race.RaceTicks);
        }

        /// <summary>Ninety seconds on nitro; returns each car's top speed away from contact.</summary>
        private static float[] RunOnNitro(bool cheats)
        {
            var race = NewRace(RpmCpuLevel.Hard);
            foreach (var car in race.Cars)
            {
                // Only the player gets endless nitro and only the rivals get a 0.8 top-speed
                // factor; without cheats every car keeps a factor of 1.
                car.CheatEndlessNitro = cheats && car.IsPlayer;
                car.CheatTopSpeedFactor = cheats && !car.IsPlayer ? 0.8f : 1f;
            }
            var fastest = new float[RpmRace.CarCount];
            bool burned = false;
            for (int tick = 0; tick < 180 + 90 * 60; tick++)
            {
                var input = default(RpmInput);
                if (race.Phase == RpmPhase.Racing)
                {
                    race.Driver.Drive(race, race.PlayerIndex, out input);
                    // Nitro is forced on for every racing tick, on top of whatever the CPU driver
                    // chose.
                    input.Nitro = true;
                }
                race.Step(input);
                for (int i = 0; i < RpmRace.CarCount; i++)
                {
                    // Speed U is sampled only once ContactTicks is above 30, which is what the
                    // summary calls away from contact.
                    if (race.Cars[i].ContactTicks > 30) fastest[i] = System.Math.Max(fastest[i], race.Cars[i].U);
                }
                // burned latches true if nitro is ever on while the tank is below 1.
                burned |= race.Player.NitroOn && race.Player.Nitro < 1f;
            }
            // Endless nitro never runs down, and without it the tank burns.
            Assert.Equal(!cheats, burned);
            return fastest;
        }

        [Fact]
        public void CheatsGiveThePlayerEndlessNitroAndSlowTheRivals()
        {
            float[] plain = RunOnNitro(false);
            float[] cheated = RunOnNitro(true);
            RpmCar[] cars = NewRace(RpmCpuLevel.Hard).Cars;
            bool anyFaster = false;
            for (int i = 1; i < RpmRace.CarCount; i++)
            {
                // The same seed draws the same grid, so car i is the same car in every race here.
                float cap = 0.8f * cars[i].Spec.TopSpeed + 2f;
                Assert.True(cheated[i] <= cap, cheated[i] + " " + cap);
                anyFaster |= plain[i] > cap;
            }
            Assert.True(anyFaster);
        }
    }
}
