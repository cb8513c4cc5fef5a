// Stand-in for the co-op mod's API (SULFURTogether.Api), in one process: the session role and
// peers are set by the host part, what this peer sends is printed as hex, what a peer sends is
// handed to the registered handlers, and host-spawned units of a registered owner get spawn ids
// that a client resolves to the units the co-op mod replicated.
using System;
using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.LevelGeneration;
using UnityEngine;

namespace SULFURTogether.Api
{
    public enum SessionRole
    {
        None,
        Host,
        Client
    }

    public enum ExternalDelivery
    {
        Reliable,
        Unreliable
    }

    public enum ExternalTarget
    {
        OtherPeers,
        Host
    }

    public sealed class PeerInfo
    {
        public PeerInfo(string peerId, bool isHost)
        {
            PeerId = peerId;
            IsHost = isHost;
        }

        public string PeerId { get; }
        public bool IsHost { get; }
    }

    public static class NetSessionInfo
    {
        public static SessionRole Role { get; private set; }
        public static IReadOnlyList<PeerInfo> Peers { get; private set; } = new PeerInfo[0];
        public static string LocalPeerId { get; private set; } = "local";

        /// <summary>The host part: this peer's role, and the session's peers with it.</summary>
        public static void SetSession(SessionRole role)
        {
            Role = role;
            switch (role)
            {
                case SessionRole.Host:
                    Peers = new[] { new PeerInfo(LocalPeerId, true), new PeerInfo("client-1", false) };
                    break;
                case SessionRole.Client:
                    Peers = new[] { new PeerInfo("host", true), new PeerInfo(LocalPeerId, false) };
                    break;
                default:
                    Peers = new PeerInfo[0];
                    break;
            }
        }
    }

    public static class NetExternalChannel
    {
        private static readonly List<KeyValuePair<string, Action<string, byte[]>>> Handlers = new List<KeyValuePair<string, Action<string, byte[]>>>();

        public static IDisposable Register(string channelId, Action<string, byte[]> onReceive)
        {
            KeyValuePair<string, Action<string, byte[]>> handler = new KeyValuePair<string, Action<string, byte[]>>(channelId, onReceive);
            Handlers.Add(handler);
            return new Registration(() => Handlers.Remove(handler));
        }

        /// <summary>Sends to the other peers: printed as hex; false when there is nobody to send to.</summary>
        public static bool Send(string channelId, byte[] payload, ExternalDelivery delivery, ExternalTarget target)
        {
            if (NetSessionInfo.Role == SessionRole.None || NetSessionInfo.Peers.Count < 2 || payload == null) return false;
            Console.Out.WriteLine("[Together] send " + channelId + " " + BitConverter.ToString(payload).Replace("-", string.Empty));
            return true;
        }

        /// <summary>The host part: a message from another peer arrives on every registered channel.</summary>
        public static void Deliver(string senderPeerId, byte[] payload)
        {
            foreach (KeyValuePair<string, Action<string, byte[]>> handler in Handlers.ToArray()) handler.Value(senderPeerId, payload);
        }
    }

    public static class NetExternalSpawns
    {
        private static readonly List<MonoBehaviour> Owners = new List<MonoBehaviour>();
        private static readonly Dictionary<Component, int> HostIds = new Dictionary<Component, int>();
        private static readonly Dictionary<int, Component> Replicas = new Dictionary<int, Component>();
        private static Level _idLevel;
        private static int _nextId = 1;

        /// <summary>Units that carry a component from the owner's assembly count as the owner's spawns.</summary>
        public static IDisposable RegisterHostAuthoritativeOwner(MonoBehaviour owner)
        {
            Owners.Add(owner);
            return new Registration(() => Owners.Remove(owner));
        }

        /// <summary>On the host, the id of a unit a registered owner spawned in this level; else 0.</summary>
        public static int GetSpawnId(Component unit)
        {
            if (NetSessionInfo.Role != SessionRole.Host || unit == null) return 0;
            Level level = GameManager.Instance != null ? GameManager.Instance.currentLevel : null;
            if (level != _idLevel)
            {
                _idLevel = level;
                HostIds.Clear();
                _nextId = 1;
            }
            if (HostIds.TryGetValue(unit, out int id)) return id;
            bool owned = Owners.Any(o => o != null && unit.gameObject.Components.Any(c => c.GetType().Assembly == o.GetType().Assembly));
            if (!owned) return 0;
            HostIds[unit] = _nextId;
            return _nextId++;
        }

        /// <summary>On a client, the replicated unit for a host spawn id, or null.</summary>
        public static Component ResolveSpawn(int spawnId)
        {
            return NetSessionInfo.Role == SessionRole.Client && Replicas.TryGetValue(spawnId, out Component unit) && unit != null ? unit : null;
        }

        /// <summary>The host part: the co-op mod replicated the host's spawn as this unit.</summary>
        public static void AddReplica(int spawnId, Component unit)
        {
            Replicas[spawnId] = unit;
        }
    }

    internal sealed class Registration : IDisposable
    {
        private Action _release;

        public Registration(Action release)
        {
            _release = release;
        }

        public void Dispose()
        {
            _release?.Invoke();
            _release = null;
        }
    }
}
