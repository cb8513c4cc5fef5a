/*
 * Unit tests of the pressure rules, run on a fixed level calibration and a random source that
 * always returns its minimum, so each budget is exact. The director tests feed DirectorInput
 * snapshots built by At into Tick in rising time order and read the orders and budgets it keeps
 * between ticks. The roster and boss-health tests work on a real GameManager level instead.
 */
using System.Collections.Generic;
using Branedor.Sulfur.DynamicPressure;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using Xunit;

namespace DynamicPressure.Tests
{
    public class RuleTests
    {
        // 8 spawnable rooms at density 0.5 give 4 packs of 5: level threat 20, room threat 2.5.
        private static readonly LevelCalibration Level = new LevelCalibration
        {
            PackBudget = 5f, PackDensity = 0.5f, SpawnableRooms = 8, RouteRooms = 9, AverageUnitCost = 2f
        };

        private static Director Nightmare()
        {
            // Returning the minimum makes every random draw deterministic.
            Director director = new Director((min, max) => min);
            director.StartLevel(Level, PressurePreset.For(PressureStyle.Nightmare));
            return director;
        }

        /// <summary>
        /// Defaults describe an engaged player at full health with spawning allowed, so each test
        /// changes only the field it cares about.
        /// </summary>
        private static DirectorInput At(float now, bool engaged = true, float threat = 0f, float alive = 0f, int room = 0)
        {
            return new DirectorInput
            {
                Now = now, DeltaSeconds = 0.1f, SpawningAllowed = true, Engaged = engaged, PlayerHealthFraction = 1f,
                WeightedThreat = threat, ModAliveCost = alive, RouteRoomIndex = room
            };
        }

        [Fact]
        public void TheDirectorWaitsForContactThenTricklesWithinItsCaps()
        {
            Director director = Nightmare();
            // Before contact nothing trickles.
            Assert.Equal(0f, director.Tick(At(1f, engaged: false)).TrickleBudget);
            // Budget max(11 * 2, 20 * 0.8) = 22, 40% unlocked at the start: 8.8, of which 70% may trickle.
            Assert.Equal(22f, director.TotalBudget, 3);
            DirectorOrders orders = director.Tick(At(2f));
            Assert.Equal(5.5f, orders.TrickleBudget, 3);
            director.ReportSpent(5f);
            // A negative report is ignored; spent stays at 5.
            director.ReportSpent(-3f);
            Assert.Equal(5f, director.SpentThreat);
            // 8.8 × 0.7 = 6.16 may trickle, minus the 5 already spent leaves 1.16.
            Assert.Equal(8.8f * 0.7f - 5f, director.Tick(At(5f)).TrickleBudget, 3);
            // 14 of mod-spawned cost still alive stops the trickle.
            Assert.Equal(0f, director.Tick(At(8f, alive: 14f)).TrickleBudget);
            // A weighted threat of 6 also stops it.
            Assert.Equal(0f, director.Tick(At(11f, threat: 6f)).TrickleBudget);
            // Route progress unlocks the rest: at the last route room all 22 are unlocked.
            director.Tick(At(11.1f, room: 8));
            Assert.Equal(22f, director.UnlockedBudget, 3);
        }

        [Fact]
        public void ASurgeIsWarnedThenSentAsAtMostOnePack()
        {
            Director director = Nightmare();
            // A first tick at high threat starts the clock; the warning comes at 60 seconds.
            director.Tick(At(0f, threat: 100f));
            DirectorOrders warned = director.Tick(At(60f, threat: 100f));
            Assert.True(warned.SurgeWarning);
            // Two seconds after the warning nothing is sent yet; by 62.5 seconds exactly one pack
            // budget of 5 is released.
            Assert.Equal(0f, director.Tick(At(62f, threat: 100f)).SurgeBudget);
            Assert.Equal(5f, director.Tick(At(62.5f, threat: 100f)).SurgeBudget, 3);
        }

        [Fact]
        public void AWarnedSurgeIsCancelledWhenSpawningStops()
        {
            Director director = Nightmare();
            director.Tick(At(0f, threat: 100f));
            Assert.True(director.Tick(At(60f, threat: 100f)).SurgeWarning);
            DirectorInput blocked = At(61f, threat: 100f);
            blocked.SpawningAllowed = false;
            // One tick with spawning disallowed cancels the warned surge, so none is sent later.
            director.Tick(blocked);
            Assert.Equal(0f, director.Tick(At(63f, threat: 100f)).SurgeBudget);
        }

        [Fact]
        public void BadTuningAndCalibrationFallBackToSafeValues()
        {
            Director director = new Director((min, max) => min);
            // Negative pack budget, NaN density, zero rooms, style 0, zero reinforcement and NaN
            // rest must still give a usable budget of 8.
            director.StartLevel(new LevelCalibration { PackBudget = -5f, PackDensity = float.NaN, SpawnableRooms = 0, AverageUnitCost = 2f },
                PressurePreset.For((PressureStyle)0), new DirectorTuning { Reinforcement = 0f, Rest = float.NaN });
            Assert.Equal(8f, director.TotalBudget);
            Assert.Equal(PressureStyle.Light, Settings.ClampStyle((PressureStyle)0));
            Assert.Equal(PressureStyle.Nightmare, Settings.ClampStyle((PressureStyle)9));
            // Seven rooms at 0.3 give 2.1 packs, yet the threat is 15, three whole packs of 5.
            Assert.Equal(15f, new LevelCalibration { PackBudget = 5f, PackDensity = 0.3f, SpawnableRooms = 7 }.LevelThreat);
        }

        [Fact]
        public void TanksJoinTheRosterOnlyWhereTheStyleAllowsThem()
        {
            GameManager game = new GameManager(1);
            game.StartLevel(4, "Caves");
            List<UnitSO> eligible = new List<UnitSO>();
            UnitSO tank = AssetAccess.GetAsset(UnitIds.GoblinBarrelBoy);

            // One list is reused across calls; the duplicate check below shows that the calls do
            // not add the same unit twice.
            Roster.CollectEligible(game, PressurePreset.For(PressureStyle.Light), 6f, true, 1f, eligible);
            Assert.DoesNotContain(tank, eligible);
            Assert.DoesNotContain(AssetAccess.GetAsset(UnitIds.CaveRat), eligible);
            Roster.CollectEligible(game, PressurePreset.For(PressureStyle.Heavy), 6f, false, 1f, eligible);
            Assert.DoesNotContain(tank, eligible);
            // Heavy admits the tank only when the fourth argument is true.
            Roster.CollectEligible(game, PressurePreset.For(PressureStyle.Heavy), 6f, true, 1f, eligible);
            Assert.Contains(tank, eligible);
            Assert.Equal(eligible.Count, new HashSet<UnitSO>(eligible).Count);
            // Nightmare excludes the tank when the last argument is 0 and when the second argument
            // is 4.
            Roster.CollectEligible(game, PressurePreset.For(PressureStyle.Nightmare), 6f, false, 0f, eligible);
            Assert.DoesNotContain(tank, eligible);
            Roster.CollectEligible(game, PressurePreset.For(PressureStyle.Nightmare), 4f, false, 1f, eligible);
            Assert.DoesNotContain(tank, eligible);
        }

        [Fact]
        public void FollowingTheHostRescalesLivingBossesAndStoppingKeepsItsValue()
        {
            GameManager game = new GameManager(1);
            game.StartLevel(4, "Caves");
            Npc boss = game.SpawnNow(AssetAccess.GetAsset(UnitIds.GoblinChieftain));
            // Setting health to 150 shows that scaling moves current health in proportion, not
            // just the maximum.
            boss.Stats.SetStatus(EntityAttributes.CurrentHealth, 150f, false);
            BossHealthScaler scaler = new BossHealthScaler();
            scaler.BeginLevel(2f);
            // At multiplier 2 the boss goes from 600 to 1200 maximum, and 150 health becomes 300.
            Assert.True(scaler.OnUnitSpawned(boss));
            Assert.Equal(1200f, boss.MaxHealth);
            Assert.Equal(300f, boss.Health);
            scaler.FollowHost(9f);
            // Following the host at 9 gives three times the base 600, with health again kept in
            // proportion.
            Assert.Equal(1800f, boss.MaxHealth);
            Assert.Equal(450f, boss.Health);
            scaler.StopFollowingHost();
            // Stopping keeps the last followed value, 3, as the level multiplier.
            Assert.Equal(3f, scaler.LevelMultiplier);
            scaler.FollowHost(1f);
            Assert.Equal(600f, boss.MaxHealth);
            // A non-boss unit is not scaled.
            Assert.False(scaler.OnUnitSpawned(game.SpawnNow(AssetAccess.GetAsset(UnitIds.GoblinYoung))));
            // The boss is destroyed so that it does not stay in the scene after the test.
            Object.Destroy(boss.gameObject);
        }
    }
}
