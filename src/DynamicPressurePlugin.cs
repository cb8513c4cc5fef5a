/*
 * Adjusts enemy pressure in each level. Each Update runs Frame: it reloads overlay text when the
 * game language changes, handles hotkeys, resets per-level state when the level object changes,
 * hands new units to the boss health scaler, ticks co-op sync, works out why spawning is blocked
 * and counts threat. Except on a co-op client, Frame then ticks the director, whose trickle and
 * surge budgets Spend turns into asynchronous spawns. Arriving units get a marker, may get a
 * mutation, and are charged to the director and reported to co-op. A Harmony prefix and postfix on
 * Unit.TakeDamage measure lost health to report player hits and record the deaths of marked units.
 * Awake builds every helper and must run first, while OnDestroy unpatches and closes any
 * recording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.LevelGeneration;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// The plug-in the loader starts. It binds the settings, picks the co-op link and, in each
    /// level, runs the director and spends its orders on units, scales bosses, syncs co-op,
    /// records combat data and draws the debug overlay.
    /// </summary>
    [BepInPlugin(Guid, "Dynamic Pressure", "2.0.0")]
    public sealed class DynamicPressurePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll in OnDestroy removes only this plug-in's
        /// patches.
        /// </summary>
        public const string Guid = "com.branedor.sulfur.dynamicpressure";

        /// <summary>The mutations a reinforcement may carry; a client drops a notice with any other.</summary>
        internal static readonly MutationDefinitions[] AllowedMutations =
        {
            MutationDefinitions.Armored, MutationDefinitions.Swift, MutationDefinitions.Regenerating
        };

        /// <summary>Share of Balanced spawns that may use a room behind the player.</summary>
        private const float BalancedBehindChance = 0.2f;

        /// <summary>
        /// The static patch methods reach the live plug-in through this field. While it is null,
        /// they do nothing.
        /// </summary>
        private static DynamicPressurePlugin _instance;

        private Settings _settings;
        private ICoopLink _link;
        private Director _director;
        private BossHealthScaler _bossHealth;
        private CoopSync _coop;
        private CombatRecorder _recorder;
        private Harmony _harmony;
        private string _pluginDirectory;

        /// <summary>
        /// Shared by OnNewLevel, Spend and ManualSpawn, each of which refills it through
        /// Roster.CollectEligible before reading it.
        /// </summary>
        private readonly List<UnitSO> _eligible = new List<UnitSO>();
        /// <summary>
        /// Units already handed to the boss scaler. The set is cleared on each new level, and
        /// HashSet.Add returning false keeps each unit to a single report.
        /// </summary>
        private readonly HashSet<Npc> _seenUnits = new HashSet<Npc>();
        /// <summary>
        /// The level seen last frame, compared by reference to detect a new level.
        /// </summary>
        private Level _level;
        private LevelCalibration _calibration;
        /// <summary>
        /// Counts surge warnings in the current level. It resets to 0, so surges are waves 1, 2, 3,
        /// and so on, while trickle and manual spawns use 0.
        /// </summary>
        private int _waveId;
        /// <summary>
        /// This frame's threat counts, kept so the overlay shows the same numbers the director was
        /// given.
        /// </summary>
        private DirectorInput _threat;
        private DirectorPhase _loggedPhase;
        /// <summary>
        /// The reason found by this frame's checks; it is recomputed every frame.
        /// </summary>
        private SpawnBlockReason _frameReason;
        /// <summary>
        /// The last reason a spawn attempt stopped. It holds until a spawn arrives or a new level
        /// begins.
        /// </summary>
        private SpawnBlockReason _spawnStop;
        private SpawnBlockReason _loggedReason;
        /// <summary>
        /// Keeps the failure log to one entry for the plug-in's whole life, rather than one per
        /// frame.
        /// </summary>
        private bool _updateFailureLogged;
        /// <summary>
        /// How many TakeDamage calls are in progress. The first one to start sets _outerHit, and
        /// nested calls read it.
        /// </summary>
        private int _hitDepth;
        private HitState _outerHit;

        private void Awake()
        {
            _instance = this;
            _settings = Settings.Bind(Config);
            // Runs on the freshly bound settings, before any helper or handler reads them.
            ConfigMigration.Run(Config, _settings, Logger);
            _link = CoopLinks.Create(Logger);
            _link.DeclareSpawner(this);
            // The director draws its random numbers from the same generator the spawn code uses,
            // so one seed covers both.
            _director = new Director(UnityEngine.Random.Range);
            _bossHealth = new BossHealthScaler();
            _coop = new CoopSync(_link, _bossHealth, Logger);
            // Combat data is written under the config folder, in DynamicPressure/CombatData.
            _recorder = new CombatRecorder(Path.Combine(Paths.ConfigPath, "DynamicPressure", "CombatData"), Logger);
            _pluginDirectory = Path.GetDirectoryName(Info.Location);

            // Style and the two multipliers push new tuning to the director as soon as they
            // change, even mid-level.
            _settings.Style.SettingChanged += OnTuningChanged;
            _settings.ReinforcementMultiplier.SettingChanged += OnTuningChanged;
            _settings.RestMultiplier.SettingChanged += OnTuningChanged;
            // Toggling recording starts or stops a session at once.
            _settings.RecordCombatData.SettingChanged += OnRecordingChanged;

            _harmony = new Harmony(Guid);
            // The patch covers every unit's damage, not only the player's; OnDamaged separates the
            // two cases.
            _harmony.Patch(AccessTools.Method(typeof(Unit), nameof(Unit.TakeDamage)),
                new HarmonyMethod(typeof(DynamicPressurePlugin), nameof(DamagePrefix)),
                new HarmonyMethod(typeof(DynamicPressurePlugin), nameof(DamagePostfix)));

            // The overlay text is loaded once here and again in Frame whenever the game's language
            // code changes.
            OverlayText.Reload(_pluginDirectory, out string language);
            Logger.LogInfo("Dynamic Pressure " + Info.Metadata.Version + " loaded: " + _settings.EffectiveStyle
                + ", co-op link " + _link.Name + ", overlay language " + language
                + (OverlayText.LastLoadNote != null ? " (" + OverlayText.LastLoadNote + ")" : "") + ".");
        }

        private void OnDestroy()
        {
            _harmony.UnpatchAll(Guid);
            (_link as IDisposable)?.Dispose();
            // Only an open session is stopped.
            if (_recorder.NeedsStop) _recorder.Stop();
            // The static is cleared only if it still points here, so an instance whose Awake ran
            // later keeps it.
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            try
            {
                // Any exception is caught so the game's frame carries on. The overlay then shows
                // UpdateFailed until a later frame gets as far as recomputing the reason.
                Frame();
            }
            catch (Exception e)
            {
                _frameReason = SpawnBlockReason.UpdateFailed;
                if (!_updateFailureLogged)
                {
                    _updateFailureLogged = true;
                    Logger.LogError("Dynamic Pressure stopped working this frame: " + e);
                }
            }
        }

        private void Frame()
        {
            GameManager gm = GameManager.Instance;
            // Reload runs only when the game's language differs from the loaded one, and the
            // result is logged only when Reload reports success.
            if (GameLanguage.CurrentCode() != OverlayText.GameCode && OverlayText.Reload(_pluginDirectory, out string language))
                Logger.LogInfo("Overlay language: " + language + ".");
            HandleKeys(gm);

            Level level = gm != null ? gm.currentLevel : null;
            // _level also takes null, so the same level object showing up again after a null frame
            // is treated as new.
            if (level != null && level != _level) OnNewLevel(gm, level);
            _level = level;
            // Entering the hub closes an open recording.
            if (gm != null && gm.IsInHub && _recorder.NeedsStop) _recorder.Stop();
            NoticeUnits(gm);
            _coop.Tick();

            // The block reason and threat are computed every frame, on a client too, so the
            // overlay stays current there.
            _frameReason = FindBlockReason(gm);
            _threat = ThreatNow(gm);
            // A client's own director stays off: the host's adds the enemies.
            if (_coop.Role != CoopRole.Client) RunDirector(gm);
            LogBlockReason();
        }

        private void HandleKeys(GameManager gm)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (keyboard[_settings.OverlayToggleKey.Value].wasPressedThisFrame)
                _settings.EnableOverlay.Value = !_settings.EnableOverlay.Value;
            // The manual spawn key works only while the overlay is shown.
            if (keyboard[_settings.ManualSpawnKey.Value].wasPressedThisFrame && _settings.EnableOverlay.Value)
                ManualSpawn(gm);
            if (keyboard[_settings.ExportCombatDataKey.Value].wasPressedThisFrame)
                Export(gm);
        }

        private void OnTuningChanged(object sender, EventArgs e)
        {
            // Hands the director the preset for the effective style and the current tuning.
            _director.ChangeStyle(PressurePreset.For(_settings.EffectiveStyle), _settings.Tuning);
            if (_settings.LogSpawnDecisions.Value)
                Logger.LogInfo("Style " + _settings.EffectiveStyle + ", reinforcement x" + _settings.ReinforcementMultiplier.Value
                    + ", rest x" + _settings.RestMultiplier.Value + " reach the director.");
        }

        private void OnRecordingChanged(object sender, EventArgs e)
        {
            GameManager gm = GameManager.Instance;
            // Turning the setting off closes an open session. Turning it on starts one only inside
            // a level; otherwise the next OnNewLevel starts it.
            if (!_settings.RecordCombatData.Value) { if (_recorder.NeedsStop) _recorder.Stop(); }
            else if (gm != null && gm.currentLevel != null) StartRecording(gm);
        }

        // Levels

        private void OnNewLevel(GameManager gm, Level level)
        {
            PressurePreset preset = PressurePreset.For(_settings.EffectiveStyle);
            // The eligible list is built first, because its average cost feeds the calibration.
            Roster.CollectEligible(gm, preset, level.packBudget, IsLateGame(gm), _settings.EliteMultiplier.Value, _eligible);
            _calibration = new LevelCalibration
            {
                PackBudget = level.packBudget,
                PackDensity = level.packDensity,
                SpawnableRooms = level.rooms.Count(r => r.isSpawnable),
                RouteRooms = level.rooms.Count(r => r.routeIndex >= 0),
                AverageUnitCost = _eligible.Count > 0 ? _eligible.Average(u => u.SpawnCost) : 0f
            };
            _director.StartLevel(_calibration, preset, _settings.Tuning);
            // Per-level state is reset before any spawn of the new level can arrive.
            _waveId = 0;
            _spawnStop = SpawnBlockReason.None;
            _loggedPhase = _director.Phase;
            _seenUnits.Clear();
            // The style's number is the level's boss multiplier: Light 1, Heavy 2, Nightmare 3.
            _bossHealth.BeginLevel((float)_settings.EffectiveStyle);
            _coop.OnNewLevel();

            // Recording starts before the level record, so that record lands in the new session.
            if (_settings.RecordCombatData.Value) StartRecording(gm);
            _recorder.Record("level", Time.time, "environment", gm.currentEnvironment != null ? gm.currentEnvironment.id : null,
                "packBudget", _calibration.PackBudget, "packDensity", _calibration.PackDensity,
                "spawnableRooms", _calibration.SpawnableRooms, "routeRooms", _calibration.RouteRooms,
                "averageUnitCost", _calibration.AverageUnitCost, "totalBudget", _director.TotalBudget);
            if (_settings.LogSpawnDecisions.Value)
                Logger.LogInfo("New level: " + _calibration.SpawnableRooms + " spawnable rooms, budget "
                    + _director.TotalBudget.ToString("0.#") + ", style " + _settings.EffectiveStyle + ".");
        }

        /// <summary>From the second half of the run's environments on.</summary>
        private static bool IsLateGame(GameManager gm)
        {
            if (gm == null || gm.environmentsInOrder == null || gm.currentEnvironment == null) return false;
            // With 5 environments, index 2 gives 4 >= 5, which is false, and index 3 gives 6 >= 5,
            // which is true. An environment missing from the list gives -2, which is false.
            return gm.environmentsInOrder.IndexOf(gm.currentEnvironment) * 2 >= gm.environmentsInOrder.Count;
        }

        /// <summary>Every unit that appears reaches the boss scaler once; marked units note their first target.</summary>
        private void NoticeUnits(GameManager gm)
        {
            if (gm == null || gm.aliveNpcs == null) return;
            // The loop runs over a copy, so calls made inside it cannot break the iteration if
            // aliveNpcs changes.
            foreach (Npc npc in gm.aliveNpcs.ToArray())
            {
                if (npc == null) continue;
                if (_seenUnits.Add(npc)) _bossHealth.OnUnitSpawned(npc);
                DynamicPressureSpawnMarker marker = npc.GetComponent<DynamicPressureSpawnMarker>();
                // A negative firstTargetTime means no time has been noted yet. The time is set
                // once, on the first frame the unit targets the player.
                if (marker != null && marker.firstTargetTime < 0f && npc.target != null && npc.target == gm.player)
                    marker.firstTargetTime = Time.time;
            }
        }

        private SpawnBlockReason FindBlockReason(GameManager gm)
        {
            // The checks run in order and the first match wins; for example, being paused in the
            // hub reports SafeZone, not GameStateNotRunning.
            if (!_settings.EnableMod.Value) return SpawnBlockReason.Disabled;
            if (gm == null) return SpawnBlockReason.NoGameManager;
            if (gm.player == null) return SpawnBlockReason.NoPlayer;
            if (!gm.player.IsAlive) return SpawnBlockReason.PlayerDead;
            if (gm.IsInHub) return SpawnBlockReason.SafeZone;
            if (gm.IsEndless || CryptUI.IsRunning) return SpawnBlockReason.ChallengeMode;
            if (gm.state == GameState.Paused) return SpawnBlockReason.GameStateNotRunning;
            if (gm.currentLevel == null || gm.player.room == null) return SpawnBlockReason.WaitingForLevel;
            if (gm.state == GameState.Loading) return SpawnBlockReason.LevelTransition;
            // Blocks only while a boss targets the player; a boss elsewhere in the level does not
            // block.
            if (gm.aliveNpcs.Any(n => n != null && BossHealthScaler.IsBoss(n) && n.target == gm.player)) return SpawnBlockReason.BossFight;
            if (gm.player.room.isEndRoom) return SpawnBlockReason.EndRoomBlocked;
            return SpawnBlockReason.None;
        }

        /// <summary>
        /// A frame reason takes priority. Otherwise the last spawn stop shows, so NoFairSpawnPoint
        /// stays visible in frames that have no block.
        /// </summary>
        private SpawnBlockReason ShownReason { get { return _frameReason != SpawnBlockReason.None ? _frameReason : _spawnStop; } }

        private void LogBlockReason()
        {
            // The reason is logged only when it changes.
            if (ShownReason == _loggedReason) return;
            _loggedReason = ShownReason;
            if (_settings.LogSpawnDecisions.Value) Logger.LogInfo("Block reason: " + _loggedReason + ".");
        }

        // The director

        private void RunDirector(GameManager gm)
        {
            // Starts from this frame's threat counts, then adds the clock, permission to spawn and
            // the player's state.
            DirectorInput input = _threat;
            input.Now = Time.time;
            input.DeltaSeconds = Time.deltaTime;
            // The director ticks even while spawning is blocked; it is only told whether it may
            // spawn.
            input.SpawningAllowed = _frameReason == SpawnBlockReason.None;
            if (gm != null && gm.player != null)
            {
                // Uses 0 when max health is 0, to avoid dividing by zero.
                input.PlayerHealthFraction = gm.player.MaxHealth > 0f ? gm.player.Health / gm.player.MaxHealth : 0f;
                // A negative route index, meaning off the route, is clamped to 0.
                input.RouteRoomIndex = gm.player.room != null ? Math.Max(0, gm.player.room.routeIndex) : 0;
            }

            DirectorOrders orders = _director.Tick(input);
            bool log = _settings.LogSpawnDecisions.Value;
            if (_director.Phase != _loggedPhase)
            {
                _loggedPhase = _director.Phase;
                if (log) Logger.LogInfo("Phase: " + _loggedPhase + " (intensity " + _director.Intensity.ToString("0.00") + ").");
            }
            if (orders.SurgeWarning)
            {
                // The wave number goes up on the warning, so the surge budget that follows carries
                // that number.
                _waveId++;
                if (log) Logger.LogInfo("Surge warning: wave " + _waveId + " arrives shortly.");
                _recorder.Record("surgeWarning", Time.time, "wave", _waveId);
            }
            // Trickle spawns carry wave 0.
            if (orders.TrickleBudget > 0f) Spend(gm, orders.TrickleBudget, "Trickle", 0);
            if (orders.SurgeBudget > 0f) Spend(gm, orders.SurgeBudget, "Surge", _waveId);
        }

        /// <summary>Spends a budget on eligible units that fit what is left, each at a fair spawn point.</summary>
        private void Spend(GameManager gm, float budget, string reason, int wave)
        {
            bool lateGame = IsLateGame(gm);
            PressurePreset preset = PressurePreset.For(_settings.EffectiveStyle);
            // The list is refilled on every order, because the late-game status, style and elite
            // multiplier may have changed since the level began.
            Roster.CollectEligible(gm, preset, _calibration.PackBudget, lateGame, _settings.EliteMultiplier.Value, _eligible);
            if (_settings.LogSpawnDecisions.Value)
                Logger.LogInfo(reason + " order: budget " + budget.ToString("0.##") + ", " + _eligible.Count + " eligible units.");
            // Recorded so that the overlay and the log show why nothing spawned.
            if (_eligible.Count == 0) { _spawnStop = SpawnBlockReason.NoCandidateUnits; return; }

            float left = budget;
            while (true)
            {
                // Units that cost zero are never picked, which keeps the loop finite. For example,
                // with a budget of 5 and costs 2 and 4, picking 4 leaves 1, so no unit is
                // affordable and the loop ends.
                List<UnitSO> affordable = _eligible.Where(u => u.SpawnCost > 0f && u.SpawnCost <= left).ToList();
                // Budget left over below the cheapest cost is dropped, not carried to the next
                // order.
                if (affordable.Count == 0) return;
                UnitSO unit = affordable[UnityEngine.Random.Range(0, affordable.Count)];
                // The spawn point is picked before charging, so a failure leaves the rest of the
                // budget unspent.
                if (!TryPickSpawnPoint(gm, out Room room, out Vector3 position)) { _spawnStop = SpawnBlockReason.NoFairSpawnPoint; return; }
                // The cost comes off the local budget at once, but the director is charged only
                // when the unit arrives, in OnArrived.
                left -= unit.SpawnCost;
                // The callback captures this iteration's unit, room and position.
                gm.SpawnNpcAsync(unit, position, room, npc => OnArrived(npc, unit, room, position, reason, wave, lateGame));
            }
        }

        /// <summary>
        /// Only spawnable rooms other than the player's own (Anywhere may use it, in plain sight);
        /// Ahead: rooms at or past the player's route index; Balanced: those, and now and then a
        /// room behind.
        /// </summary>
        private bool TryPickSpawnPoint(GameManager gm, out Room room, out Vector3 position)
        {
            room = null;
            position = default(Vector3);
            Room here = gm.player != null ? gm.player.room : null;
            if (gm.currentLevel == null || here == null) return false;
            SpawnPosition mode = _settings.Position.Value;
            // Rooms behind the player are always allowed in Anywhere mode. In Balanced mode they
            // are allowed on a roll under 0.2, made once per pick.
            bool behindAllowed = mode == SpawnPosition.Anywhere
                || (mode == SpawnPosition.Balanced && UnityEngine.Random.value < BalancedBehindChance);
            // With the player at route index 3, Ahead mode takes spawnable rooms with spawn points
            // at index 3 or more, other than the player's own. Off-route rooms have a negative
            // index, so they qualify only when rooms behind are allowed.
            List<Room> fair = gm.currentLevel.rooms.Where(r => r.isSpawnable && r.spawnPoints.Count > 0
                && (r != here || mode == SpawnPosition.Anywhere)
                && (r.routeIndex >= here.routeIndex || behindAllowed)).ToList();
            if (fair.Count == 0) return false;
            room = fair[UnityEngine.Random.Range(0, fair.Count)];
            // The position is one of the chosen room's spawn points.
            position = room.spawnPoints[UnityEngine.Random.Range(0, room.spawnPoints.Count)];
            return true;
        }

        private void OnArrived(Npc npc, UnitSO unit, Room room, Vector3 position, string reason, int wave, bool lateGame)
        {
            // A null unit means the game could not spawn it; ordered and manual spawns both end
            // here.
            if (npc == null)
            {
                _spawnStop = SpawnBlockReason.SpawnAsyncFailed;
                if (_settings.LogSpawnDecisions.Value) Logger.LogInfo("Spawn of " + unit.name + " failed.");
                return;
            }
            // A successful arrival clears any earlier spawn stop.
            _spawnStop = SpawnBlockReason.None;
            Mark(npc, unit, room, position, reason, wave);
            MutationDefinitions mutation = MutationDefinitions.None;
            // Manual spawns are never charged to the director and never get a mutation.
            if (reason != "Manual")
            {
                _director.ReportSpent(unit.SpawnCost);
                mutation = RollMutation(lateGame);
                if (mutation != MutationDefinitions.None) npc.ToggleMutation(mutation, true);
            }
            // Every arrival, manual ones included, is reported to co-op with its mutation or with
            // None.
            _coop.NoteHostSpawn(npc, mutation);
            if (_settings.LogSpawnDecisions.Value)
                Logger.LogInfo("Spawned " + unit.name + " (cost " + unit.SpawnCost + ") in room " + room.index + ", " + reason
                    + (wave > 0 ? " wave " + wave : "") + (mutation != MutationDefinitions.None ? ", mutation " + mutation : "") + ".");
            _recorder.Record("spawn", Time.time, "unit", unit.name, "cost", unit.SpawnCost, "room", room.index,
                "reason", reason, "wave", wave, "mutation", mutation);
        }

        private static void Mark(Npc npc, UnitSO unit, Room room, Vector3 position, string reason, int wave)
        {
            // The marker is a component on the spawned object, which is how NoticeUnits,
            // ThreatNow, OnDamaged and Describe tell apart the units this plug-in added.
            DynamicPressureSpawnMarker marker = npc.gameObject.AddComponent<DynamicPressureSpawnMarker>();
            marker.sourceUnitSo = unit;
            marker.spawnTime = Time.time;
            marker.spawnPosition = position;
            marker.spawnRoom = room;
            marker.spawnReason = reason;
            marker.waveId = wave;
        }

        /// <summary>MutationChance times EliteMultiplier, only late when the style says so.</summary>
        private MutationDefinitions RollMutation(bool lateGame)
        {
            PressurePreset preset = PressurePreset.For(_settings.EffectiveStyle);
            // For example, a chance of 0.1 with an elite multiplier of 2 gives 0.2. A roll below
            // 0.2 then picks one of the allowed mutations evenly, and a chance of 1 or more always
            // mutates.
            float chance = preset.MutationChance * _settings.EliteMultiplier.Value;
            if (chance <= 0f || (preset.MutationsOnlyLate && !lateGame) || UnityEngine.Random.value >= chance)
                return MutationDefinitions.None;
            return AllowedMutations[UnityEngine.Random.Range(0, AllowedMutations.Length)];
        }

        /// <summary>One eligible unit at a fair point, not charged to the budget.</summary>
        private void ManualSpawn(GameManager gm)
        {
            // The game manager, level, player and room are checked first, then eligible units,
            // then a spawn point; the first failure is logged and nothing spawns.
            SpawnBlockReason reason = gm == null ? SpawnBlockReason.NoGameManager
                : gm.currentLevel == null || gm.player == null || gm.player.room == null ? SpawnBlockReason.WaitingForLevel
                : SpawnBlockReason.None;
            if (reason == SpawnBlockReason.None)
            {
                // Passes 0 where Spend passes the level's pack budget.
                Roster.CollectEligible(gm, PressurePreset.For(_settings.EffectiveStyle), 0f, IsLateGame(gm), _settings.EliteMultiplier.Value, _eligible);
                if (_eligible.Count == 0) reason = SpawnBlockReason.NoCandidateUnits;
            }
            Room room = null;
            Vector3 position = default(Vector3);
            if (reason == SpawnBlockReason.None && !TryPickSpawnPoint(gm, out room, out position))
                reason = SpawnBlockReason.NoFairSpawnPoint;
            if (reason != SpawnBlockReason.None)
            {
                Logger.LogInfo("Manual spawn stopped: " + reason + ".");
                return;
            }
            // Any eligible unit may be picked, whatever its cost, since no budget applies.
            UnitSO unit = _eligible[UnityEngine.Random.Range(0, _eligible.Count)];
            // Wave 0 and lateGame false; OnArrived skips mutations for Manual anyway.
            gm.SpawnNpcAsync(unit, position, room, npc => OnArrived(npc, unit, room, position, "Manual", 0, false));
            Logger.LogInfo("Manual spawn: " + unit.name + " in room " + room.index + ".");
        }

        // Player hits and deaths, through the game's damage method

        private static void DamagePrefix(Unit __instance, DamageSourceData source, out HitState __state)
        {
            // Health before the hit, so the postfix can work out what was lost.
            __state = new HitState { Health = __instance.Health };
            DynamicPressurePlugin plugin = _instance;
            if (plugin == null) return;
            // Only the outermost damage call in progress says who started the chain.
            if (plugin._hitDepth++ == 0)
            {
                // A nested TakeDamage call takes the outer call's source, so a death caused by a
                // chain the player started still records killedByPlayer.
                plugin._outerHit.OuterFromPlayer = source.sourceUnit != null && source.sourceUnit.isPlayer;
                plugin._outerHit.OuterSource = source;
            }
            __state.OuterFromPlayer = plugin._outerHit.OuterFromPlayer;
            __state.OuterSource = plugin._outerHit.OuterSource;
        }

        private static void DamagePostfix(Unit __instance, DamageSourceData source, HitState __state)
        {
            DynamicPressurePlugin plugin = _instance;
            if (plugin == null) return;
            // The depth never drops below zero, even when the matching prefix ran while no
            // instance was set and so never counted up.
            plugin._hitDepth = Math.Max(0, plugin._hitDepth - 1);
            plugin.OnDamaged(__instance, source, __state);
        }

        private void OnDamaged(Unit unit, DamageSourceData source, HitState state)
        {
            // Healing or fully blocked damage gives 0 or less and is ignored.
            float lost = state.Health - unit.Health;
            if (lost <= 0f) return;
            if (unit.isPlayer)
            {
                // For example, losing 25 health with a max of 100 reports 0.25.
                float fraction = unit.MaxHealth > 0f ? lost / unit.MaxHealth : 0f;
                // The recorded source comes from the outermost call, while the damage-over-time
                // flag comes from the direct one.
                Unit origin = state.OuterSource.sourceUnit;
                _director.ReportPlayerHit(fraction, source.isDamageOverTime);
                _recorder.Record("hit", Time.time, "lost", fraction, "periodic", source.isDamageOverTime,
                    "source", origin != null && origin.unitSO != null ? origin.unitSO.name : null);
                return;
            }
            DynamicPressureSpawnMarker marker = unit.GetComponent<DynamicPressureSpawnMarker>();
            // Only marked units are recorded, and only once this hit has left them dead.
            if (marker == null || unit.IsAlive) return;
            _recorder.Record("death", Time.time, "unit", unit.unitSO != null ? unit.unitSO.name : null,
                "reason", marker.spawnReason, "wave", marker.waveId, "aliveSeconds", Time.time - marker.spawnTime,
                "secondsToTarget", marker.firstTargetTime >= 0f ? (object)(marker.firstTargetTime - marker.spawnTime) : null,
                "killedByPlayer", state.OuterFromPlayer);
        }

        // Combat data

        private void StartRecording(GameManager gm)
        {
            // An open session is kept, so no second session starts.
            if (_recorder.NeedsStop) return;
            _recorder.Start();
            // Every loaded plug-in's version goes into the session record.
            Dictionary<string, string> plugins = Chainloader.PluginInfos.Values.Where(p => p != null)
                .ToDictionary(p => p.Metadata.GUID, p => p.Metadata.Version.ToString());
            _recorder.Record("session", Time.time, "version", Info.Metadata.Version.ToString(),
                "style", _settings.EffectiveStyle, "reinforcement", _settings.ReinforcementMultiplier.Value,
                "rest", _settings.RestMultiplier.Value, "elite", _settings.EliteMultiplier.Value,
                "position", _settings.Position.Value,
                "gear", gm.player != null ? gm.player.equippedGear : null, "plugins", plugins);
        }

        private void Export(GameManager gm)
        {
            // Export works only while paused or in the hub.
            if (gm == null || (gm.state != GameState.Paused && !gm.IsInHub))
            {
                Logger.LogInfo("Combat data can be exported only while paused or in the hub.");
                return;
            }
            // TryExport flushes the open session first, so its lines count as recorded data.
            if (_recorder.TryExport(out string path)) Logger.LogInfo("Combat data exported to " + path);
            else if (!_recorder.HasRecordedData)
                Logger.LogInfo("Nothing to export: no combat data has been recorded. Turn on RecordCombatData and play a run first.");
        }

        // The debug overlay

        private void OnGUI()
        {
            if (!_settings.EnableOverlay.Value) return;
            float y = 10f;
            foreach (string line in OverlayLines())
            {
                // Labels are stacked 20 pixels apart starting at y 10, each 520 by 22 pixels.
                GUI.Label(new Rect(10f, y, 520f, 22f), line);
                y += 20f;
            }
        }

        private IEnumerable<string> OverlayLines()
        {
            // L tints a localized label, V tints a value, and F prints floats with up to two
            // decimals in the invariant culture. The lines are built lazily as OnGUI iterates.
            string L(string key, string english) => OverlayPalette.Tint(OverlayPalette.Label, OverlayText.Get(key, english));
            string V(object value) => OverlayPalette.Tint(OverlayPalette.Value, value);
            string F(float value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            yield return OverlayPalette.Tint(OverlayPalette.Header, OverlayText.Get("title", "Dynamic Pressure"))
                + " " + V(_settings.EffectiveStyle) + " " + OverlayPalette.Tint(OverlayPalette.Accent, _director.Phase);
            yield return L("intensity", "Intensity") + " " + V(F(_director.Intensity)) + "  " + L("pace", "Pace") + " " + V(F(_director.Pace));
            yield return L("budget", "Budget spent / unlocked") + " " + OverlayPalette.Budget((int)_director.SpentThreat, (int)_director.UnlockedBudget)
                + "  " + L("total", "Total") + " " + V(F(_director.TotalBudget));
            // Reads the threat counted earlier this frame, which a client also computes even
            // though its director never runs.
            DirectorInput now = _threat;
            yield return L("threat", "Target / weighted threat") + " " + V(F(_director.TargetThreat)) + " / " + V(F(now.WeightedThreat));
            yield return L("alive", "Mod alive cost / cap") + " " + OverlayPalette.Budget((int)now.ModAliveCost, (int)_director.AliveCap);
            yield return L("engaged", "Engaged") + " " + OverlayPalette.Flag(now.Engaged, false);
            yield return L("block", "Block reason") + " " + OverlayPalette.Tint(ShownReason == SpawnBlockReason.None ? OverlayPalette.Good : OverlayPalette.Warn, ShownReason);
            yield return L("coop", "Co-op") + " " + V(_coop.LinkName) + " " + V(_coop.Role) + "  " + L("sent", "sent") + " " + OverlayPalette.Count(_coop.NoticesSent)
                + " " + L("applied", "applied") + " " + OverlayPalette.Count(_coop.NoticesApplied) + " " + L("dropped", "dropped") + " " + OverlayPalette.Count(_coop.NoticesDropped);
            yield return L("boss", "Boss health") + " " + V("x" + F(_bossHealth.LevelMultiplier)) + " " + L("effective", "effective") + " " + V("x" + F(_bossHealth.Effective))
                + " " + L("followingHost", "following host") + " " + OverlayPalette.Flag(_bossHealth.FollowingHost, false)
                + " " + L("bosses", "bosses") + " " + OverlayPalette.Count(_bossHealth.BossesThisLevel);
            yield return L("recording", "Recording combat data") + " " + OverlayPalette.Flag(_recorder.IsRecording, _settings.RecordCombatData.Value);
            yield return L("language", "Language") + " " + V(OverlayText.LoadedCode)
                + (OverlayText.LastLoadNote != null ? " " + OverlayPalette.Tint(OverlayPalette.Warn, OverlayText.LastLoadNote) : "");
            yield return OverlayPalette.Tint(OverlayPalette.Muted, _settings.OverlayToggleKey.Value + " " + OverlayText.Get("keyToggle", "overlay") + "  "
                + _settings.ManualSpawnKey.Value + " " + OverlayText.Get("keySpawn", "spawn one") + "  "
                + _settings.ExportCombatDataKey.Value + " " + OverlayText.Get("keyExport", "export combat data"));
        }

        /// <summary>
        /// Counted once a frame, for the director and the overlay alike.
        /// Engaged: a living hostile unit targets the player. WeightedThreat: the summed cost of
        /// those units. ModAliveCost: the summed cost of living units with a marker.
        /// </summary>
        private static DirectorInput ThreatNow(GameManager gm)
        {
            // Starts at all zeros and false, which is what a missing game or player returns.
            DirectorInput input = new DirectorInput();
            if (gm == null || gm.player == null) return input;
            foreach (Npc npc in gm.aliveNpcs)
            {
                if (npc == null || !npc.IsAlive || npc.unitSO == null) continue;
                // Engagement needs both a target and hostility, so a friendly unit targeting the
                // player adds nothing.
                bool engaged = npc.target != null && npc.target == gm.player && npc.unitSO.IsHostileTo(FactionIds.Player);
                input.Engaged |= engaged;
                if (engaged) input.WeightedThreat += npc.unitSO.SpawnCost;
                // A marked unit that is engaged counts in both sums. For example, an engaged
                // marked unit of cost 3 and an engaged unmarked unit of cost 2 give WeightedThreat
                // 5 and ModAliveCost 3.
                if (npc.GetComponent<DynamicPressureSpawnMarker>() != null) input.ModAliveCost += npc.unitSO.SpawnCost;
            }
            return input;
        }
    }
}
