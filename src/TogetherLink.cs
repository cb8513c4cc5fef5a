/*
 * Bridges the co-op messages to the SULFUR Together external channel and spawn registry. The
 * constructor registers a named channel whose callback passes on only payloads that come from the
 * host while this peer is a client, raising FromHost with the raw bytes. Sends go out only from
 * the host, reliably, to the other peers. The channel and spawner registration handles are kept
 * and released together in Dispose.
 */
using System;
using System.Collections.Generic;
using SULFURTogether.Api;
using UnityEngine;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Transport over Sulfur Together's registered external channel: it does the
    /// networking and the host-spawn replication; this mod supplies the picks.
    /// Kept apart from DynamicPressurePlugin so it can be read on its own.
    /// </summary>
    internal sealed class TogetherLink : ICoopLink, IDisposable
    {
        /// <summary>
        /// Host and client both register under this id, so it has to be identical on every peer.
        /// </summary>
        private const string ChannelId = "branedor.sulfur.dynamicpressure";

        private readonly IDisposable _channel;
        private readonly List<IDisposable> _spawners = new List<IDisposable>();

        public TogetherLink()
        {
            _channel = NetExternalChannel.Register(ChannelId, OnReceive);
        }

        public event Action<byte[]> FromHost;

        public CoopRole Role
        {
            get
            {
                switch (NetSessionInfo.Role)
                {
                    case SessionRole.Host: return CoopRole.Host;
                    case SessionRole.Client: return CoopRole.Client;
                    // Any session role other than host or client counts as Offline.
                    default: return CoopRole.Offline;
                }
            }
        }

        public string Name => "SULFUR Together";

        public bool SendToClients(byte[] payload)
        {
            // Returns false without sending unless this peer is the host; otherwise returns
            // whatever Send reports.
            return NetSessionInfo.Role == SessionRole.Host &&
                   NetExternalChannel.Send(ChannelId, payload,
                       ExternalDelivery.Reliable, ExternalTarget.OtherPeers);
        }

        public void DeclareSpawner(MonoBehaviour owner)
        {
            _spawners.Add(NetExternalSpawns.RegisterHostAuthoritativeOwner(owner));
        }

        public int GetSpawnId(Component unit) => NetExternalSpawns.GetSpawnId(unit);

        public Component ResolveSpawn(int spawnId) => NetExternalSpawns.ResolveSpawn(spawnId);

        public void Dispose()
        {
            _channel.Dispose();
            for (var i = 0; i < _spawners.Count; i++) _spawners[i].Dispose();
            _spawners.Clear();
        }

        private void OnReceive(string senderPeerId, byte[] payload)
        {
            // A null payload is dropped here, so FromHost handlers never see null.
            if (NetSessionInfo.Role != SessionRole.Client || payload == null) return;
            // Host announcements only; never echoes or client chatter.
            if (!IsHost(senderPeerId)) return;
            FromHost?.Invoke(payload);
        }

        private static bool IsHost(string peerId)
        {
            // Only the peer flagged as host may send.
            var peers = NetSessionInfo.Peers;
            for (var i = 0; i < peers.Count; i++)
            {
                // Only the first peer flagged IsHost is compared, by ordinal match; with no
                // flagged peer the sender is rejected.
                if (peers[i].IsHost) return string.Equals(peers[i].PeerId, peerId, StringComparison.Ordinal);
            }
            return false;
        }
    }
}
