/*
 * Holds a fixed table that maps unit ids to roles and uses it to filter spawn candidates.
 * CollectEligible gathers candidates from two sources, the current environment's enemy palette and
 * the living NPCs. It passes each one through AddIfEligible, which uses TryGetRole as its
 * membership test, so only units listed in the table can ever become eligible. The caller owns the
 * result list and can reuse it between calls.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// The units the director may send, each with its role, and the check that decides which
    /// of them are eligible right now.
    /// </summary>
    internal static class Roster
    {
        private struct Entry
        {
            public readonly UnitId Id;
            public readonly RosterRole Role;

            public Entry(UnitId id, RosterRole role)
            {
                Id = id;
                Role = role;
            }
        }

        /// <summary>
        /// Lookup table for TryGetRole. A unit missing here is never eligible, whatever the palette
        /// or the living NPCs offer. If an id were listed twice, the earlier entry's role would
        /// win, because the scan stops at the first match.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[]
        {
            new Entry(UnitIds.GoblinYoung,               RosterRole.Rank),
            new Entry(UnitIds.GoblinSpearman,            RosterRole.Rank),
            new Entry(UnitIds.GoblinArcher,              RosterRole.Rank),
            new Entry(UnitIds.GoblinWizardElectricity,   RosterRole.Ranged),
            new Entry(UnitIds.GoblinWizardFire,          RosterRole.Ranged),
            new Entry(UnitIds.GoblinWizardFrost,         RosterRole.Ranged),
            new Entry(UnitIds.GoblinWizardPoison,        RosterRole.Ranged),
            new Entry(UnitIds.GoblinBarrelBoy,           RosterRole.Tank),
            new Entry(UnitIds.BlackGuildBruiser,         RosterRole.Rank),
            new Entry(UnitIds.BlackGuildDog,             RosterRole.Rank),
            new Entry(UnitIds.BlackGuildRifleman,        RosterRole.Rank),
            new Entry(UnitIds.BlackGuildTracker,         RosterRole.Rank),
            new Entry(UnitIds.BlackGuildAssassin,        RosterRole.Flanker),
            new Entry(UnitIds.BlackGuildBishop,          RosterRole.Ranged),
            new Entry(UnitIds.BlackGuildSapper,          RosterRole.Zoner),
            new Entry(UnitIds.BlackGuildNovanianGuard,   RosterRole.Tank),
            new Entry(UnitIds.CorruptedGuildsman,        RosterRole.Rank),
            new Entry(UnitIds.CorruptedGuildsmanRanged,  RosterRole.Rank),
            new Entry(UnitIds.CorruptedSpearman,         RosterRole.Rank),
            new Entry(UnitIds.CorruptedGoblinArcher,     RosterRole.Rank),
            new Entry(UnitIds.CrawWatcher,               RosterRole.Flanker),
            new Entry(UnitIds.CrawSentinel,              RosterRole.Tank),
            new Entry(UnitIds.CrawAbomination,           RosterRole.Zoner),
            new Entry(UnitIds.HellshrewSticka,           RosterRole.Flanker),
            new Entry(UnitIds.HellshrewShoota,           RosterRole.Rank),
            new Entry(UnitIds.HellshrewSnipa,            RosterRole.Ranged),
            new Entry(UnitIds.ShavwaSamurai,             RosterRole.Rank),
            new Entry(UnitIds.ShavwaWarden,              RosterRole.Ranged),
            new Entry(UnitIds.ShavwaGrenadier,           RosterRole.Ranged),
            new Entry(UnitIds.ShavwaTwerker,             RosterRole.Tank),
        };

        /// <summary>
        /// Linear scan that compares the raw id values. On a miss it still writes Rank to the out
        /// parameter, so callers must check the return value rather than the role.
        /// </summary>
        public static bool TryGetRole(UnitId id, out RosterRole role)
        {
            for (int i = 0; i < Entries.Length; i++)
            {
                if (Entries[i].Id.value == id.value)
                {
                    role = Entries[i].Role;
                    return true;
                }
            }
            role = RosterRole.Rank;
            return false;
        }

        /// <summary>
        /// Non-allocating: clears and refills eligible rather than returning a new list.
        /// Candidates come from the current environment's enemy palette and from the living NPCs.
        /// </summary>
        public static void CollectEligible(GameManager gm, PressurePreset preset,
                                           float packBudget, bool lateGame,
                                           float eliteMultiplier,
                                           List<UnitSO> eligible)
        {
            // Clearing first means every early return below leaves an empty list rather than the
            // results of the previous call.
            eligible.Clear();
            if (gm == null || gm.currentEnvironment == null || gm.environmentsInOrder == null) { return; }

            UnitId[] palette = gm.environmentsInOrder
                .GetMetadata(gm.currentEnvironment.id)
                .availableEnemiesReadOnly;
            if (palette != null)
            {
                for (int i = 0; i < palette.Length; i++)
                {
                    // Palette slots with an invalid id are skipped before any asset lookup.
                    if (!palette[i].IsValid) { continue; }
                    AddIfEligible(AssetAccess.GetAsset(palette[i]),
                                  preset, packBudget, lateGame, eliteMultiplier, eligible);
                }
            }

            // A unit type already taken from the palette can come up again here through a living
            // NPC, and AddIfEligible drops such repeats. NPCs that are dead, or whose object is
            // inactive in the hierarchy, contribute nothing.
            List<Npc> alive = gm.aliveNpcs;
            if (alive == null) { return; }
            for (int i = 0; i < alive.Count; i++)
            {
                Npc npc = alive[i];
                if (npc == null || !npc.IsAlive || !npc.gameObject.activeInHierarchy) { continue; }
                AddIfEligible(npc.unitSO, preset, packBudget, lateGame, eliteMultiplier, eligible);
            }
        }

        /// <summary>
        /// Filters run in this order: known role, not already listed, pack cost, tank gate,
        /// hostility. A packBudget of 0 or less turns the cost check off. With packBudget 4, a unit
        /// costing 5 is rejected and one costing 4 passes.
        /// </summary>
        private static void AddIfEligible(UnitSO unit, PressurePreset preset, float packBudget,
                                          bool lateGame, float eliteMultiplier, List<UnitSO> eligible)
        {
            RosterRole role;
            if (unit == null) { return; }
            if (!TryGetRole(unit.id, out role)) { return; }
            if (eligible.Contains(unit)) { return; }

            // Cost is the unit's own spawn cost, not a flat guess, so it is a real per-unit cap.
            if (packBudget > 0f && unit.SpawnCost > packBudget) { return; }

            // A tank is removed when the elite multiplier is 0 or below, when the preset forbids
            // tanks, or when the preset allows them only late and lateGame is false. Example: a
            // TanksOnlyLate preset with lateGame false rejects a tank even at eliteMultiplier 2.
            if (role == RosterRole.Tank
                && (eliteMultiplier <= 0f || !preset.AllowTanks
                    || (preset.TanksOnlyLate && !lateGame)))
            {
                return;
            }

            // Only something hostile to the player may be reinforcement.
            if (unit.IsHostileTo(FactionIds.Player)) { eligible.Add(unit); }
        }
    }
}
