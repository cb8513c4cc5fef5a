using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace Branedor.Sulfur.DynamicPressure
{
    // Bosses are recognized by the Boss bit of the unit's UnitType.
    // The level multiplier is applied as a multiplicative modifier on the Health attribute.

    internal sealed class BossHealthScaler
    {
        public const float MinMultiplier = 1f;
        public const float MaxMultiplier = 3f;
        public static float Clamp(float value)
        {
            // NaN fails every comparison, so it needs its own test. The result always lies in [1,
            // 3].
            if (float.IsNaN(value) || value < MinMultiplier) return MinMultiplier;
            return value > MaxMultiplier ? MaxMultiplier : value;
        }

        // Modifier marker, unique to us; our modifiers are cleared by source.
        private const uint ModifierSource = 0x44505248;  // 'DPRH'

        // Current health status, paired with the Health attribute.
        private const EntityAttributes CurrentHealth = (EntityAttributes)92;

        // What this client applies to bosses it sees spawn.
        public float LevelMultiplier => _levelMultiplier;
        // What we announce, withheld (1x) during a challenge run.
        public float HostAnnouncement => InChallengeMode() ? 1f : _levelMultiplier;
        /// <summary>
        /// Any followed host value wins. Clamp never returns below 1, so -1 serves as the "not
        /// following" marker.
        /// </summary>
        public float Effective => _hostMultiplier > 0f ? _hostMultiplier : _levelMultiplier;
        public bool FollowingHost => _hostMultiplier > 0f;
        public int BossesThisLevel => _bossesThisLevel.Count;

        public static bool IsBoss(Unit unit)
        {
            return unit is Npc &&
                unit.isPlayer == false &&
                unit.unitSO != null &&
                (unit.unitSO.unitType & UnitType.Boss) != 0;
        }

        public void BeginLevel(float multiplier)
        {
            _levelMultiplier = Clamp(multiplier);
            // Host following is not reset here, so a followed value still overrides the new level
            // value.
            _bossesThisLevel.Clear();
        }

        public void FollowHost(float value)
        {
            float clamped = Clamp(value);
            // An unchanged value skips the rescale. The first follow always rescales, because -1
            // never equals a clamped value.
            if (clamped == _hostMultiplier) return;
            _hostMultiplier = clamped;
            RescaleLiveBosses(clamped);
        }

        public void StopFollowingHost()
        {
            if (_hostMultiplier > 0f)
            {
                // The host value is kept as this level's multiplier, so later spawns match the
                // bosses already rescaled to it.
                _levelMultiplier = _hostMultiplier;
                _hostMultiplier = -1f;
            }
        }

        // Re-authors the modifier on bosses already spawned. Remove-by-source first, else this stacks on
        // top of the old bonus instead of replacing it.
        private void RescaleLiveBosses(float effective)
        {
            // The loop walks backwards so RemoveAt does not skip the next entry.
            for (int i = _bossesThisLevel.Count - 1; i >= 0; i--)
            {
                Npc boss = _bossesThisLevel[i];
                if (boss == null) { _bossesThisLevel.RemoveAt(i); continue; }
                // Dead bosses stay in the list and are not touched.
                if (boss.IsAlive) Apply(boss, effective);
            }
        }

        public bool OnUnitSpawned(Unit unit)
        {
            if (!IsBoss(unit)) return false;

            // In a challenge run bosses are only scaled when a host value is being followed.
            if (!FollowingHost && InChallengeMode()) return false;

            Npc npc = (Npc)unit;
            // The Contains check keeps a repeated spawn event from adding the same boss twice.
            if (!_bossesThisLevel.Contains(npc)) _bossesThisLevel.Add(npc);
            return Apply(npc, Effective);
        }

        // An endless run or a live Crypt run counts as a challenge run.
        private static bool InChallengeMode()
        {
            GameManager gm = GameManager.Instance;
            return gm != null && (gm.IsEndless || CryptUI.IsRunning);
        }

        // Passing 1x removes whatever bonus of ours is still on the boss.
        private static bool Apply(Npc boss, float multiplier)
        {
            EntityStats stats = boss.Stats;
            if (stats == null || stats.TryGetEntityAttribute(EntityAttributes.Health, out CharacterStat health) == false
                || health == null)
                return false;

            // Nothing of ours on it and nothing to give: leave the boss untouched.
            if (multiplier <= 1f && HasOwnModifier(health) == false)
                return false;

            float oldValue = stats.GetAttribute(EntityAttributes.Health);
            // A zero maximum counts as full health. For example, 150 of 600 gives 0.25, and a new
            // maximum of 1200 then sets 300.
            float fraction = oldValue > 0f ? stats.GetStatus(CurrentHealth) / oldValue : 1f;
            // Keep the current health at the same share of the new maximum.
            fraction = Mathf.Clamp01(fraction);

            health.RemoveAllModifiersFromSource(ModifierSource);
            if (multiplier > 1f)
                health.AddModifier(new StatModifier(multiplier - 1f, StatModType.PercentMult, ModifierSource));

            float after = stats.GetAttribute(EntityAttributes.Health);
            stats.SetStatus(CurrentHealth, after * fraction, false);
            return true;
        }

        private static bool HasOwnModifier(CharacterStat stat)
        {
            List<StatModifier> modifiers = stat.statModifiers;
            if (modifiers == null) return false;
            for (int i = 0; i < modifiers.Count; i++)
                if (modifiers[i].SourceId == ModifierSource)
                    return true;
            return false;
        }

        private float _levelMultiplier = 1f;
        private float _hostMultiplier = -1f;

        private readonly List<Npc> _bossesThisLevel = new List<Npc>();
    }
}
