// Stand-in for the game's own assembly (PerfectRandom.Sulfur.Core.*): units and their stats,
// the unit and environment data, levels of rooms, the player, enemies that target the player
// in the same room, damage, and the asynchronous spawn. The example host drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.LevelGeneration;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.CharacterStats
{
    public enum StatModType
    {
        Flat,
        PercentAdd,
        PercentMult
    }

    public sealed class StatModifier
    {
        public StatModifier(float value, StatModType type, uint sourceId)
        {
            Value = value;
            Type = type;
            SourceId = sourceId;
        }

        public float Value { get; }
        public StatModType Type { get; }
        public uint SourceId { get; }
    }

    public sealed class CharacterStat
    {
        public float BaseValue;
        public readonly List<StatModifier> statModifiers = new List<StatModifier>();

        public CharacterStat(float baseValue)
        {
            BaseValue = baseValue;
        }

        /// <summary>Flat modifiers add, percent-add ones sum into one factor, percent-mult ones multiply.</summary>
        public float Value
        {
            get
            {
                float flat = BaseValue + statModifiers.Where(m => m.Type == StatModType.Flat).Sum(m => m.Value);
                float percentAdd = 1f + statModifiers.Where(m => m.Type == StatModType.PercentAdd).Sum(m => m.Value);
                float result = flat * percentAdd;
                foreach (StatModifier m in statModifiers.Where(m => m.Type == StatModType.PercentMult))
                    result *= 1f + m.Value;
                return result;
            }
        }

        public void AddModifier(StatModifier modifier)
        {
            statModifiers.Add(modifier);
        }

        public bool RemoveAllModifiersFromSource(uint sourceId)
        {
            return statModifiers.RemoveAll(m => m.SourceId == sourceId) > 0;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum EntityAttributes
    {
        Health = 1,
        CurrentHealth = 92
    }

    /// <summary>Attributes are stats with modifiers; statuses are plain current values.</summary>
    public sealed class EntityStats
    {
        private readonly Dictionary<EntityAttributes, CharacterStat> _attributes = new Dictionary<EntityAttributes, CharacterStat>();
        private readonly Dictionary<EntityAttributes, float> _statuses = new Dictionary<EntityAttributes, float>();

        public EntityStats(float maxHealth)
        {
            _attributes[EntityAttributes.Health] = new CharacterStat(maxHealth);
            _statuses[EntityAttributes.CurrentHealth] = maxHealth;
        }

        public bool TryGetEntityAttribute(EntityAttributes attribute, out CharacterStat stat)
        {
            return _attributes.TryGetValue(attribute, out stat);
        }

        public float GetAttribute(EntityAttributes attribute)
        {
            return _attributes.TryGetValue(attribute, out CharacterStat stat) ? stat.Value : 0f;
        }

        public float GetStatus(EntityAttributes status)
        {
            return _statuses.TryGetValue(status, out float value) ? value : 0f;
        }

        public void SetStatus(EntityAttributes status, float value, bool notify)
        {
            _statuses[status] = value;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public struct UnitId
    {
        public ushort value;

        public UnitId(ushort value)
        {
            this.value = value;
        }

        public bool IsValid { get { return value != 0; } }
    }

    [Flags]
    public enum UnitType
    {
        None = 0,
        Humanoid = 1,
        Beast = 2,
        Boss = 4
    }

    public enum FactionIds
    {
        None,
        Player,
        Goblins,
        BlackGuild,
        Corrupted,
        Craw,
        Hellshrew,
        Shavwa,
        Wildlife
    }

    public enum MutationDefinitions
    {
        None = 0,
        Armored = 1,
        Swift = 2,
        Volatile = 3,
        Regenerating = 4,
        Enraged = 5
    }

    public sealed class UnitSO : UnityEngine.Object
    {
        public UnitId id;
        public UnitType unitType;
        public FactionIds faction;
        public float SpawnCost;
        public float maxHealth;

        public bool IsHostileTo(FactionIds other)
        {
            return faction != other && faction != FactionIds.Wildlife;
        }
    }

    public static class UnitIds
    {
        public static readonly UnitId GoblinYoung = new UnitId(1);
        public static readonly UnitId GoblinSpearman = new UnitId(2);
        public static readonly UnitId GoblinArcher = new UnitId(3);
        public static readonly UnitId GoblinWizardElectricity = new UnitId(4);
        public static readonly UnitId GoblinWizardFire = new UnitId(5);
        public static readonly UnitId GoblinWizardFrost = new UnitId(6);
        public static readonly UnitId GoblinWizardPoison = new UnitId(7);
        public static readonly UnitId GoblinBarrelBoy = new UnitId(8);
        public static readonly UnitId BlackGuildBruiser = new UnitId(9);
        public static readonly UnitId BlackGuildDog = new UnitId(10);
        public static readonly UnitId BlackGuildRifleman = new UnitId(11);
        public static readonly UnitId BlackGuildTracker = new UnitId(12);
        public static readonly UnitId BlackGuildAssassin = new UnitId(13);
        public static readonly UnitId BlackGuildBishop = new UnitId(14);
        public static readonly UnitId BlackGuildSapper = new UnitId(15);
        public static readonly UnitId BlackGuildNovanianGuard = new UnitId(16);
        public static readonly UnitId CorruptedGuildsman = new UnitId(17);
        public static readonly UnitId CorruptedGuildsmanRanged = new UnitId(18);
        public static readonly UnitId CorruptedSpearman = new UnitId(19);
        public static readonly UnitId CorruptedGoblinArcher = new UnitId(20);
        public static readonly UnitId CrawWatcher = new UnitId(21);
        public static readonly UnitId CrawSentinel = new UnitId(22);
        public static readonly UnitId CrawAbomination = new UnitId(23);
        public static readonly UnitId HellshrewSticka = new UnitId(24);
        public static readonly UnitId HellshrewShoota = new UnitId(25);
        public static readonly UnitId HellshrewSnipa = new UnitId(26);
        public static readonly UnitId ShavwaSamurai = new UnitId(27);
        public static readonly UnitId ShavwaWarden = new UnitId(28);
        public static readonly UnitId ShavwaGrenadier = new UnitId(29);
        public static readonly UnitId ShavwaTwerker = new UnitId(30);
        public static readonly UnitId GoblinChieftain = new UnitId(40);
        public static readonly UnitId CaveRat = new UnitId(41);
    }

    /// <summary>Who dealt a hit, and whether it is damage over time (poison, acid).</summary>
    public struct DamageSourceData
    {
        public Unit sourceUnit;
        public bool isDamageOverTime;
    }

    public class Unit : MonoBehaviour
    {
        public bool isPlayer;
        public UnitSO unitSO;
        public EntityStats Stats;

        public bool IsAlive { get { return Health > 0f; } }
        public float Health { get { return Stats.GetStatus(EntityAttributes.CurrentHealth); } }
        public float MaxHealth { get { return Stats.GetAttribute(EntityAttributes.Health); } }

        /// <summary>The game's damage method: health falls, and at 0 the unit dies.</summary>
        public virtual void TakeDamage(float amount, DamageSourceData source)
        {
            if (!IsAlive || amount <= 0f) return;
            Stats.SetStatus(EntityAttributes.CurrentHealth, Math.Max(0f, Health - amount), true);
            if (!IsAlive) GameManager.Instance?.OnUnitDied(this);
        }
    }

    public sealed class Npc : Unit
    {
        private readonly List<MutationDefinitions> _mutations = new List<MutationDefinitions>();

        public Unit target;
        public Room room;

        public IReadOnlyList<MutationDefinitions> Mutations { get { return _mutations; } }

        public void ToggleMutation(MutationDefinitions mutation, bool enabled)
        {
            _mutations.Remove(mutation);
            if (enabled) _mutations.Add(mutation);
        }
    }

    public sealed class Player : Unit
    {
        public Room room;
        public readonly List<string> equippedGear = new List<string>();
    }
}

namespace PerfectRandom.Sulfur.Core.LevelGeneration
{
    public sealed class Room
    {
        public int index;
        /// <summary>Position along the level's main path, start room 0.</summary>
        public int routeIndex;
        public bool isSpawnable;
        public bool isEndRoom;
        public readonly List<Vector3> spawnPoints = new List<Vector3>();
    }

    public sealed class Level
    {
        public readonly List<Room> rooms = new List<Room>();
        /// <summary>Threat one rolled pack of enemies is worth.</summary>
        public float packBudget;
        /// <summary>Expected pack rolls per spawnable room.</summary>
        public float packDensity;
    }
}

namespace PerfectRandom.Sulfur.Core
{
    public enum GameState
    {
        Running,
        Paused,
        Loading
    }

    public sealed class EnvironmentSO : UnityEngine.Object
    {
        public string id;
    }

    public sealed class EnvironmentMetadata
    {
        public UnitId[] availableEnemiesReadOnly;
    }

    public sealed class EnvironmentList
    {
        private readonly List<EnvironmentSO> _environments = new List<EnvironmentSO>();
        private readonly Dictionary<string, EnvironmentMetadata> _metadata = new Dictionary<string, EnvironmentMetadata>();

        public int Count { get { return _environments.Count; } }

        public EnvironmentSO this[int index] { get { return _environments[index]; } }

        public int IndexOf(EnvironmentSO environment)
        {
            return _environments.IndexOf(environment);
        }

        public EnvironmentMetadata GetMetadata(string id)
        {
            return _metadata.TryGetValue(id, out EnvironmentMetadata metadata) ? metadata : null;
        }

        internal void Add(string id, params UnitId[] enemies)
        {
            _environments.Add(new EnvironmentSO { id = id, name = id });
            _metadata[id] = new EnvironmentMetadata { availableEnemiesReadOnly = enemies };
        }
    }

    public static class CryptUI
    {
        public static bool IsRunning { get; set; }
    }

    /// <summary>The game's unit data.</summary>
    public static class AssetAccess
    {
        private static readonly Dictionary<ushort, UnitSO> Units = new Dictionary<ushort, UnitSO>();

        static AssetAccess()
        {
            Add(UnitIds.GoblinYoung, "GoblinYoung", FactionIds.Goblins, 1f, 40f);
            Add(UnitIds.GoblinSpearman, "GoblinSpearman", FactionIds.Goblins, 2f, 60f);
            Add(UnitIds.GoblinArcher, "GoblinArcher", FactionIds.Goblins, 2f, 50f);
            Add(UnitIds.GoblinWizardElectricity, "GoblinWizardElectricity", FactionIds.Goblins, 3f, 60f);
            Add(UnitIds.GoblinWizardFire, "GoblinWizardFire", FactionIds.Goblins, 3f, 60f);
            Add(UnitIds.GoblinWizardFrost, "GoblinWizardFrost", FactionIds.Goblins, 3f, 60f);
            Add(UnitIds.GoblinWizardPoison, "GoblinWizardPoison", FactionIds.Goblins, 3f, 60f);
            Add(UnitIds.GoblinBarrelBoy, "GoblinBarrelBoy", FactionIds.Goblins, 5f, 200f);
            Add(UnitIds.BlackGuildBruiser, "BlackGuildBruiser", FactionIds.BlackGuild, 3f, 120f);
            Add(UnitIds.BlackGuildDog, "BlackGuildDog", FactionIds.BlackGuild, 1f, 50f);
            Add(UnitIds.BlackGuildRifleman, "BlackGuildRifleman", FactionIds.BlackGuild, 2f, 80f);
            Add(UnitIds.BlackGuildTracker, "BlackGuildTracker", FactionIds.BlackGuild, 2f, 80f);
            Add(UnitIds.BlackGuildAssassin, "BlackGuildAssassin", FactionIds.BlackGuild, 3f, 70f);
            Add(UnitIds.BlackGuildBishop, "BlackGuildBishop", FactionIds.BlackGuild, 4f, 90f);
            Add(UnitIds.BlackGuildSapper, "BlackGuildSapper", FactionIds.BlackGuild, 3f, 80f);
            Add(UnitIds.BlackGuildNovanianGuard, "BlackGuildNovanianGuard", FactionIds.BlackGuild, 6f, 300f);
            Add(UnitIds.CorruptedGuildsman, "CorruptedGuildsman", FactionIds.Corrupted, 2f, 90f);
            Add(UnitIds.CorruptedGuildsmanRanged, "CorruptedGuildsmanRanged", FactionIds.Corrupted, 2f, 80f);
            Add(UnitIds.CorruptedSpearman, "CorruptedSpearman", FactionIds.Corrupted, 2f, 90f);
            Add(UnitIds.CorruptedGoblinArcher, "CorruptedGoblinArcher", FactionIds.Corrupted, 2f, 60f);
            Add(UnitIds.CrawWatcher, "CrawWatcher", FactionIds.Craw, 3f, 90f);
            Add(UnitIds.CrawSentinel, "CrawSentinel", FactionIds.Craw, 6f, 320f);
            Add(UnitIds.CrawAbomination, "CrawAbomination", FactionIds.Craw, 4f, 150f);
            Add(UnitIds.HellshrewSticka, "HellshrewSticka", FactionIds.Hellshrew, 2f, 60f);
            Add(UnitIds.HellshrewShoota, "HellshrewShoota", FactionIds.Hellshrew, 2f, 60f);
            Add(UnitIds.HellshrewSnipa, "HellshrewSnipa", FactionIds.Hellshrew, 3f, 50f);
            Add(UnitIds.ShavwaSamurai, "ShavwaSamurai", FactionIds.Shavwa, 3f, 110f);
            Add(UnitIds.ShavwaWarden, "ShavwaWarden", FactionIds.Shavwa, 3f, 90f);
            Add(UnitIds.ShavwaGrenadier, "ShavwaGrenadier", FactionIds.Shavwa, 3f, 90f);
            Add(UnitIds.ShavwaTwerker, "ShavwaTwerker", FactionIds.Shavwa, 6f, 280f);
            Add(UnitIds.GoblinChieftain, "GoblinChieftain", FactionIds.Goblins, 10f, 600f, UnitType.Boss);
            Add(UnitIds.CaveRat, "CaveRat", FactionIds.Wildlife, 1f, 10f, UnitType.Beast);
        }

        private static void Add(UnitId id, string name, FactionIds faction, float cost, float health, UnitType type = UnitType.Humanoid)
        {
            Units[id.value] = new UnitSO { id = id, name = name, faction = faction, SpawnCost = cost, maxHealth = health, unitType = type };
        }

        public static UnitSO GetAsset(UnitId id)
        {
            return Units.TryGetValue(id.value, out UnitSO unit) ? unit : null;
        }
    }

    /// <summary>
    /// The running game: the run's environments, the current level, the player, the living
    /// enemies and the spawns still on their way.
    /// </summary>
    public sealed class GameManager
    {
        private const int SpawnPointsPerRoom = 3;
        private readonly List<KeyValuePair<Func<Npc>, Action<Npc>>> _pendingSpawns = new List<KeyValuePair<Func<Npc>, Action<Npc>>>();
        private readonly List<Npc> _levelNpcs = new List<Npc>();
        private readonly System.Random _random;

        public GameManager(int seed)
        {
            _random = new System.Random(seed);
            environmentsInOrder = new EnvironmentList();
            environmentsInOrder.Add("Caves", UnitIds.GoblinYoung, UnitIds.GoblinSpearman, UnitIds.GoblinArcher, UnitIds.GoblinWizardFire, UnitIds.GoblinBarrelBoy, UnitIds.CaveRat);
            environmentsInOrder.Add("Sewers", UnitIds.BlackGuildDog, UnitIds.BlackGuildRifleman, UnitIds.BlackGuildBruiser, UnitIds.BlackGuildSapper, UnitIds.BlackGuildNovanianGuard);
            environmentsInOrder.Add("Chapel", UnitIds.CorruptedGuildsman, UnitIds.CorruptedSpearman, UnitIds.CorruptedGoblinArcher, UnitIds.BlackGuildBishop);
            environmentsInOrder.Add("Forest", UnitIds.HellshrewSticka, UnitIds.HellshrewShoota, UnitIds.HellshrewSnipa, UnitIds.CrawWatcher, UnitIds.CrawSentinel);
            environmentsInOrder.Add("Temple", UnitIds.ShavwaSamurai, UnitIds.ShavwaWarden, UnitIds.ShavwaGrenadier, UnitIds.ShavwaTwerker, UnitIds.CrawAbomination);
            player = new GameObject("Player").AddComponent<Player>();
            player.isPlayer = true;
            player.Stats = new EntityStats(100f);
            player.equippedGear.Add("Pistol");
            player.equippedGear.Add("Leather Vest");
            Instance = this;
        }

        public static GameManager Instance { get; set; }

        public EnvironmentList environmentsInOrder { get; }
        public EnvironmentSO currentEnvironment { get; private set; }
        public Level currentLevel { get; private set; }
        public Player player { get; }
        public List<Npc> aliveNpcs { get; } = new List<Npc>();
        public GameState state { get; private set; }
        public bool IsEndless { get; set; }
        public bool IsInHub { get; private set; }

        /// <summary>
        /// Builds a level of rooms along one path in the named environment (by default the one
        /// after the current), fills its rooms with the environment's packs and puts the player
        /// in the first room. The level loads over the next frame.
        /// </summary>
        public void StartLevel(int roomCount, string environment)
        {
            ClearLevel();
            int index = environment != null
                ? Enumerable.Range(0, environmentsInOrder.Count).First(i => string.Equals(environmentsInOrder[i].id, environment, StringComparison.OrdinalIgnoreCase))
                : currentEnvironment == null ? 0 : Math.Min(environmentsInOrder.IndexOf(currentEnvironment) + 1, environmentsInOrder.Count - 1);
            currentEnvironment = environmentsInOrder[index];
            Level level = new Level { packBudget = 6f, packDensity = 0.5f };
            for (int i = 0; i < Math.Max(1, roomCount); i++)
            {
                Room room = new Room { index = i, routeIndex = i, isSpawnable = i > 0, isEndRoom = i == roomCount - 1 && i > 0 };
                for (int p = 0; p < SpawnPointsPerRoom; p++) room.spawnPoints.Add(new Vector3(i * 30f + p * 5f, 0f, p * 4f));
                level.rooms.Add(room);
            }
            currentLevel = level;
            IsInHub = false;
            state = GameState.Loading;
            MovePlayer(0);
            RollPacks(level);
        }

        public void EnterHub()
        {
            ClearLevel();
            currentLevel = null;
            IsInHub = true;
            state = GameState.Running;
        }

        public void SetPaused(bool paused)
        {
            if (state != GameState.Loading) state = paused ? GameState.Paused : GameState.Running;
        }

        public void MovePlayer(int roomIndex)
        {
            if (currentLevel == null) return;
            player.room = currentLevel.rooms[Math.Max(0, Math.Min(roomIndex, currentLevel.rooms.Count - 1))];
            player.transform.position = player.room.spawnPoints[0];
        }

        /// <summary>Places one of the game's own units in the player's room at once.</summary>
        public Npc SpawnNow(UnitSO unit)
        {
            return player.room == null ? null : Create(unit, player.room.spawnPoints[_random.Next(SpawnPointsPerRoom)], player.room);
        }

        /// <summary>
        /// Asks for a unit at a point; it arrives on the next frame, or the callback gets null
        /// when the level it was meant for is gone.
        /// </summary>
        public void SpawnNpcAsync(UnitSO unit, Vector3 position, Room room, Action<Npc> onSpawned)
        {
            Level level = currentLevel;
            _pendingSpawns.Add(new KeyValuePair<Func<Npc>, Action<Npc>>(
                () => unit != null && level != null && level == currentLevel ? Create(unit, position, room) : null, onSpawned));
        }

        /// <summary>One frame of the game: loading ends, spawns arrive, enemies pick targets.</summary>
        public void Step()
        {
            if (state == GameState.Loading) state = GameState.Running;
            KeyValuePair<Func<Npc>, Action<Npc>>[] spawns = _pendingSpawns.ToArray();
            _pendingSpawns.Clear();
            foreach (KeyValuePair<Func<Npc>, Action<Npc>> spawn in spawns) spawn.Value(spawn.Key());
            foreach (Npc npc in aliveNpcs)
            {
                bool sees = player.IsAlive && npc.room == player.room && npc.unitSO.IsHostileTo(FactionIds.Player);
                npc.target = sees ? player : null;
            }
        }

        internal void OnUnitDied(Unit unit)
        {
            Npc npc = unit as Npc;
            if (npc != null)
            {
                aliveNpcs.Remove(npc);
                npc.target = null;
            }
        }

        private void RollPacks(Level level)
        {
            UnitId[] palette = environmentsInOrder.GetMetadata(currentEnvironment.id).availableEnemiesReadOnly;
            List<Room> spawnable = level.rooms.Where(r => r.isSpawnable).ToList();
            int packs = (int)Math.Ceiling(spawnable.Count * level.packDensity);
            for (int i = 0; i < packs && spawnable.Count > 0; i++)
            {
                Room room = spawnable[_random.Next(spawnable.Count)];
                float left = level.packBudget;
                while (true)
                {
                    UnitSO[] fits = palette.Select(AssetAccess.GetAsset).Where(u => u.SpawnCost <= left).ToArray();
                    if (fits.Length == 0) break;
                    UnitSO unit = fits[_random.Next(fits.Length)];
                    left -= unit.SpawnCost;
                    Create(unit, room.spawnPoints[_random.Next(SpawnPointsPerRoom)], room);
                }
            }
        }

        private Npc Create(UnitSO unit, Vector3 position, Room room)
        {
            Npc npc = new GameObject(unit.name).AddComponent<Npc>();
            npc.unitSO = unit;
            npc.Stats = new EntityStats(unit.maxHealth);
            npc.room = room;
            npc.transform.position = position;
            aliveNpcs.Add(npc);
            _levelNpcs.Add(npc);
            return npc;
        }

        private void ClearLevel()
        {
            foreach (Npc npc in _levelNpcs) UnityEngine.Object.Destroy(npc.gameObject);
            _levelNpcs.Clear();
            aliveNpcs.Clear();
        }
    }
}
