/*
 * Drives the plug-in from text commands: each line is split into words, echoed with a leading ">
 * ", and sent to game actions, plug-in settings, co-op session changes or printouts. The
 * constructor resets the shared static state (clock, random seed, keyboard, GUI frame, loaded
 * plug-in list, session role) so that a given seed always starts from the same point. Start
 * creates the loader object and sends it Awake. Frame advances the clock by one tenth of a second,
 * steps the game and then sends Update and OnGUI. Stop sends OnDestroy, and set needs start to
 * have run first.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Branedor.Sulfur.DynamicPressure;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using SULFURTogether.Api;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DynamicPressure.Example
{
    /// <summary>
    /// The host's part: it plays the loader, the engine's frame loop, the keyboard, the game and
    /// the co-op peers, one command at a time.
    /// </summary>
    public sealed class Host
    {
        private const string TogetherGuid = "com.branedor.sulfur.together";
        /// <summary>
        /// Fixed length of one frame. The wait command divides its seconds by this, so wait 1 runs
        /// 10 frames, and wait 0.04 rounds 0.4 down to 0 frames.
        /// </summary>
        private const float FrameSeconds = 0.1f;

        private readonly GameManager _game;
        private GameObject _loader;
        private DynamicPressurePlugin _plugin;

        public Host(int seed = 1)
        {
            Time.time = 0f;
            Time.deltaTime = FrameSeconds;
            // Seeding the shared generator makes unit picks, spawn points and mutation rolls
            // repeat for the same seed and commands.
            UnityEngine.Random.InitState(seed);
            Keyboard.current = new Keyboard();
            // Opens a GUI frame before any Frame call, the same way Frame opens one before each
            // OnGUI.
            GUI.BeginFrame();
            CryptUI.IsRunning = false;
            LocalizationManager.CurrentLanguageCode = "en";
            // Empties the loaded plug-in list, so it holds only what together and start register.
            Chainloader.PluginInfos.Clear();
            // No co-op session until a role command sets one.
            NetSessionInfo.SetSession(SessionRole.None);
            _game = new GameManager(seed);
        }

        public void Run(string line)
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so
            // repeated spaces or tabs never make empty words.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without an echo.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            Console.WriteLine("> " + string.Join(" ", words));
            switch (words[0])
            {
                case "together":
                    // Registers the co-op plug-in under its GUID, with the version taken from the
                    // second word. A missing word throws IndexOutOfRangeException, which Program
                    // reports.
                    Chainloader.PluginInfos[TogetherGuid] = new PluginInfo { Metadata = new BepInPlugin(TogetherGuid, "SULFUR Together", words[1]) };
                    break;
                case "start": Start(); break;
                // The optional third word is passed on as null when absent.
                case "level": _game.StartLevel(int.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 ? words[2] : null); break;
                case "room": _game.MovePlayer(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "wait":
                    // The seconds are converted to whole frames; for example, 2.5 seconds gives 25
                    // frames.
                    int frames = (int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / FrameSeconds);
                    for (int i = 0; i < frames; i++) Frame();
                    break;
                // Only the exact word periodic marks the damage as damage over time.
                case "hit": Hit(float.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 && words[2] == "periodic"); break;
                case "kill": Kill(); break;
                case "boss":
                    _game.SpawnNow(AssetAccess.GetAsset(UnitIds.GoblinChieftain));
                    // One frame runs before printing, so that the plug-in's NoticeUnits has
                    // already handed the new unit to the boss scaler.
                    Frame();
                    foreach (Npc boss in _game.aliveNpcs.Where(n => (n.unitSO.unitType & UnitType.Boss) != 0))
                        Console.WriteLine("boss " + boss.unitSO.name + " health " + F(boss.Health) + "/" + F(boss.MaxHealth));
                    break;
                case "key":
                    // Key names are parsed ignoring case. The frame runs at once, so the plug-in
                    // sees the press within the same frame, before EndFrame.
                    Keyboard.current.Press((Key)Enum.Parse(typeof(Key), words[1], true));
                    Frame();
                    break;
                case "pause": _game.SetPaused(On(words[1])); break;
                case "hub": _game.EnterHub(); break;
                case "endless": _game.IsEndless = On(words[1]); break;
                case "lang": LocalizationManager.CurrentLanguageCode = words[1]; break;
                case "set": Set(words); break;
                case "role":
                    // Any word other than host or client ends the session.
                    NetSessionInfo.SetSession(words[1] == "host" ? SessionRole.Host : words[1] == "client" ? SessionRole.Client : SessionRole.None);
                    break;
                case "replica":
                    UnitSO unit = AssetAccess.GetAsset(new UnitId(ushort.Parse(words[2], CultureInfo.InvariantCulture)));
                    if (unit == null) throw new ArgumentException("no unit with id " + words[2]);
                    // The spawned unit is registered as a replica under the number given in the
                    // second word.
                    NetExternalSpawns.AddReplica(int.Parse(words[1], CultureInfo.InvariantCulture), _game.SpawnNow(unit));
                    break;
                // The hex text is decoded and delivered as coming from the host. Odd-length or
                // non-hex text throws FormatException.
                case "fromhost": NetExternalChannel.Deliver("host", Convert.FromHexString(words[1])); break;
                case "screen":
                    foreach (string label in GUI.Drawn) Console.WriteLine(label);
                    break;
                case "units":
                    foreach (Npc npc in _game.aliveNpcs) Console.WriteLine(Describe(npc));
                    break;
                default: throw new ArgumentException("unknown command");
            }
        }

        /// <summary>Unloads the plug-in, as the loader does when the game quits.</summary>
        public void Stop()
        {
            // Does nothing if start never ran or Stop already ran.
            if (_loader == null) return;
            // OnDestroy is sent before Destroy, so the plug-in unpatches and closes any recording
            // while its object still exists.
            _loader.SendMessage("OnDestroy");
            UnityEngine.Object.Destroy(_loader);
            _loader = null;
        }

        private void Start()
        {
            if (_loader != null) throw new InvalidOperationException("already started");
            _loader = new GameObject("BepInEx_Manager");
            _plugin = _loader.AddComponent<DynamicPressurePlugin>();
            // Registering before Awake puts the plug-in in the list that StartRecording copies
            // into each session record.
            Chainloader.PluginInfos[_plugin.Info.Metadata.GUID] = _plugin.Info;
            _loader.SendMessage("Awake");
        }

        /// <summary>One engine frame: the clock, the game, then the plug-in's Update and OnGUI.</summary>
        private void Frame()
        {
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            // The game steps first, so Update and OnGUI see this frame's state.
            _game.Step();
            // Starting a new GUI frame here means the screen command shows only the labels from
            // the latest OnGUI.
            GUI.BeginFrame();
            if (_loader != null)
            {
                _loader.SendMessage("Update");
                _loader.SendMessage("OnGUI");
            }
            // Ends the keyboard frame last, after Update has read this frame's presses.
            Keyboard.current.EndFrame();
        }

        private void Hit(float health, bool periodic)
        {
            // The attacker is the first unit targeting the player, or null when none is.
            Npc attacker = _game.aliveNpcs.FirstOrDefault(n => n.target == _game.player);
            _game.player.TakeDamage(health, new DamageSourceData { sourceUnit = attacker, isDamageOverTime = periodic });
            Console.WriteLine("player health " + F(_game.player.Health) + "/" + F(_game.player.MaxHealth));
        }

        private void Kill()
        {
            // Picks from hostile units in the player's room. Descending order on the bool puts
            // units that target the player first.
            Npc victim = _game.aliveNpcs.Where(n => n.room == _game.player.room && n.unitSO.IsHostileTo(FactionIds.Player))
                .OrderByDescending(n => n.target == _game.player).FirstOrDefault();
            if (victim == null)
            {
                Console.WriteLine("no enemy in this room");
                return;
            }
            // Damage equal to current health, with the player as source, so the plug-in's death
            // record marks the kill as the player's.
            victim.TakeDamage(victim.Health, new DamageSourceData { sourceUnit = _game.player });
            Console.WriteLine("killed " + victim.unitSO.name);
        }

        /// <summary>set &lt;section&gt; &lt;key&gt; &lt;value&gt;; the section may hold spaces.</summary>
        private void Set(string[] words)
        {
            if (_plugin == null) throw new InvalidOperationException("start first");
            // Everything between the command word and the last two words forms the section. For
            // example, set My Section Key 3 gives section "My Section", key Key and value 3.
            string section = string.Join(" ", words.Skip(1).Take(words.Length - 3));
            // An unknown section or key throws KeyNotFoundException, which Program reports.
            ConfigEntryBase entry = _plugin.Config[new ConfigDefinition(section, words[words.Length - 2])];
            // The text is parsed by the setting type's TOML converter, and assigning BoxedValue
            // fires that setting's SettingChanged handlers, such as OnTuningChanged.
            entry.BoxedValue = TomlTypeConverter.ConvertToValue(words[words.Length - 1], entry.SettingType);
        }

        private static string Describe(Npc npc)
        {
            DynamicPressureSpawnMarker marker = npc.GetComponent<DynamicPressureSpawnMarker>();
            // A unit with no room shows room -1, and the wave part appears only for waves above 0.
            return npc.unitSO.name + " room " + (npc.room != null ? npc.room.index : -1) + " health " + F(npc.Health) + "/" + F(npc.MaxHealth)
                + (marker != null ? " marker " + marker.spawnReason + (marker.waveId > 0 ? " wave " + marker.waveId : "") : "")
                + (npc.Mutations.Count > 0 ? " mutations " + string.Join(",", npc.Mutations) : "");
        }

        private static bool On(string word)
        {
            // Any other word counts as off.
            return word == "on" || word == "true";
        }

        private static string F(float value)
        {
            // Prints at most one decimal in the invariant culture, so 40 prints as "40" and 37.5
            // as "37.5".
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
