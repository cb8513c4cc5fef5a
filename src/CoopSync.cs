using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Co-op reinforcement under host authority: exactly one director decides who
    /// spawns, and clients only tag and mutate a replicated unit because a notice
    /// said so. Kept apart from DynamicPressurePlugin so it can be read on its own.
    /// </summary>
    internal sealed class CoopSync
    {
        /// <summary>How long the host retries a spawn that has not registered yet.</summary>
        private const float HostIdWaitSeconds = 2f;

        /// <summary>How long a client keeps a notice waiting for its unit.</summary>
        private const float ClientWaitSeconds = 4f;

        /// <summary>How often the host repeats its boss health.</summary>
        private const float BossHealthResendSeconds = 2f;

        /// <summary>
        /// Caps each pending queue. When a queue is full, its oldest entry is evicted and counted
        /// as dropped, so the newest notices are the ones kept.
        /// </summary>
        private const int MaxPending = 128;

        private readonly ICoopLink _link;
        private readonly BossHealthScaler _bossHealth;
        private readonly ManualLogSource _log;
        private CoopRole _lastRole;
        private float _nextBossHealthSend;
        private bool _loggedVersionMismatch;

        private readonly List<HostPending> _hostPending = new List<HostPending>();
        private readonly List<ClientPending> _clientPending = new List<ClientPending>();

        /// <summary>Last announced multiplier; -1 forces a send.</summary>
        private float _sentBossHealth = -1f;

        /// <summary>Host gauge on the client; -1 until one arrives.</summary>
        private float _hostBossHealth = -1f;

        /// <summary>
        /// Subscribes once, here. Host messages arrive through the link's event, separately from
        /// Tick.
        /// </summary>
        public CoopSync(ICoopLink link, BossHealthScaler bossHealth, ManualLogSource log)
        {
            _link = link;
            _bossHealth = bossHealth;
            _log = log;
            _link.FromHost += OnFromHost;
        }

        /// <summary>Notices the host sent to clients.</summary>
        public int NoticesSent { get; private set; }

        /// <summary>Notices applied on a client to a replicated unit.</summary>
        public int NoticesApplied { get; private set; }

        /// <summary>Unknown ids, dead spawners, etc.; never retried.</summary>
        public int NoticesDropped { get; private set; }

        /// <summary>Role as read on the last Tick; for run-time settings that only matter in a session.</summary>
        public CoopRole Role => _lastRole;

        /// <summary>Which transport is in use, for the status line.</summary>
        public string LinkName => _link.Name;

        /// <summary>Queue an accepted spawn; called on the host, ignored elsewhere.</summary>
        public void NoteHostSpawn(Npc npc, MutationDefinitions mutation)
        {
            // Uses the role seen on the last Tick, so a spawn noted before the first Tick that
            // sees Host is ignored.
            if (_lastRole != CoopRole.Host || npc == null || npc.unitSO == null) return;
            if (_hostPending.Count >= MaxPending) { _hostPending.RemoveAt(0); NoticesDropped++; }
            _hostPending.Add(new HostPending
            {
                Npc = npc,
                UnitId = npc.unitSO.id.value,
                Mutation = (int)mutation,
                GiveUpAt = Time.time + HostIdWaitSeconds
            });
        }

        /// <summary>Move notices whose spawn id has arrived onto the wire.</summary>
        public void Tick()
        {
            // Handles a role change before any sending or applying, so queues left from the old
            // role are never processed under the new one.
            var role = _link.Role;
            if (role != _lastRole)
            {
                OnRoleChanged(_lastRole, role);
                _lastRole = role;
            }

            if (role == CoopRole.Host)
            {
                SendHostNotices();
                SendBossHealth();
            }
            else if (role == CoopRole.Client)
            {
                ApplyClientNotices();
                // A client follows a 1x multiplier until the host's first gauge arrives, because a
                // gauge of 0 or below is treated as not received.
                _bossHealth.FollowHost(_hostBossHealth > 0f ? _hostBossHealth : 1f);
            }
        }

        /// <summary>New level: spawn ids reset, so old notices can never match a new unit.</summary>
        public void OnNewLevel()
        {
            // Spawn ids reset with the level, so leftovers cannot match. They count as dropped
            // rather than applied.
            NoticesDropped += _hostPending.Count + _clientPending.Count;
            _hostPending.Clear();
            _clientPending.Clear();
        }

        private void OnRoleChanged(CoopRole from, CoopRole to)
        {
            _hostPending.Clear();
            _clientPending.Clear();
            // Setting -1 and a send time of 0 makes the next host Tick announce the gauge at once.
            _sentBossHealth = -1f;
            _nextBossHealthSend = 0f;
            _hostBossHealth = -1f;
            _bossHealth.StopFollowingHost();
            _log.LogInfo($"Co-op role {from} -> {to}" +
                         (to == CoopRole.Client ? ": the host's director adds enemies; this one stays off." : "."));
        }

        private void SendHostNotices()
        {
            // Walks backwards so RemoveAt(i) never skips the next entry.
            for (var i = _hostPending.Count - 1; i >= 0; i--)
            {
                var notice = _hostPending[i];
                // Unity's null check is also true for a destroyed Npc.
                if (notice.Npc == null) { _hostPending.RemoveAt(i); NoticesDropped++; continue; }
                var spawnId = _link.GetSpawnId(notice.Npc);
                if (spawnId <= 0)
                {
                    // Spawner not registered yet (or the level unloaded); try again next frame.
                    if (Time.time >= notice.GiveUpAt) { _hostPending.RemoveAt(i); NoticesDropped++; }
                    continue;
                }
                var message = CoopProtocol.Encode(new SpawnNotice { SpawnId = spawnId, UnitId = notice.UnitId, Mutation = notice.Mutation });
                // The notice is removed before sending. A failed send is neither retried nor
                // counted as sent or dropped.
                _hostPending.RemoveAt(i);
                if (_link.SendToClients(message)) NoticesSent++;
            }
        }

        private void SendBossHealth()
        {
            var now = _bossHealth.HostAnnouncement;
            // Sends when the value changed or the resend interval has passed.
            if (now == _sentBossHealth && Time.time < _nextBossHealthSend) return;
            // _sentBossHealth moves only on success, so a failed send is retried on the next Tick
            // rather than after the interval.
            if (_link.SendToClients(CoopProtocol.EncodeBossHealth(now))) _sentBossHealth = now;
            // Resent periodically so a client that connects late still receives it.
            _nextBossHealthSend = Time.time + BossHealthResendSeconds;
        }

        private void OnFromHost(byte[] payload)
        {
            // On a version mismatch, the warning is logged once per CoopSync, and every later
            // message is ignored silently.
            if (!CoopProtocol.TryReadKind(payload, out var kind, out var version))
            {
                if (!_loggedVersionMismatch)
                {
                    _loggedVersionMismatch = true;
                    _log.LogWarning("Co-op: the host's Dynamic Pressure sent message version " + version +
                                    ", but this one only reads version " + CoopProtocol.Version + ". Use the same Dynamic Pressure version as the host.");
                }
                return;
            }

            switch (kind)
            {
                case CoopMessageKind.SpawnNotice:
                    // Only mutation 0 or an allow-listed mutation is queued. Anything else is
                    // dropped before it reaches a unit.
                    if (CoopProtocol.TryDecode(payload, out var notice) && IsAllowedMutation(notice.Mutation))
                    {
                        QueueClientNotice(notice);
                    }
                    else
                    {
                        NoticesDropped++;
                    }
                    break;
                case CoopMessageKind.BossHealth:
                    // An undecodable gauge is ignored, not counted, and leaves the previous value.
                    // Unknown kinds fall through silently.
                    if (CoopProtocol.TryDecodeBossHealth(payload, out var announcedHealth)) _hostBossHealth = announcedHealth;
                    break;
            }
        }

        private static bool IsAllowedMutation(int mutation) =>
            mutation == 0 || Array.IndexOf(DynamicPressurePlugin.AllowedMutations, (MutationDefinitions)mutation) >= 0;

        private void QueueClientNotice(SpawnNotice notice)
        {
            if (_clientPending.Count >= MaxPending) { _clientPending.RemoveAt(0); NoticesDropped++; }
            _clientPending.Add(new ClientPending { Notice = notice, GiveUpAt = Time.time + ClientWaitSeconds });
        }

        private void ApplyClientNotices()
        {
            for (var i = _clientPending.Count - 1; i >= 0; i--)
            {
                var pending = _clientPending[i];
                // A replica can lag the notice, so a null result waits until GiveUpAt rather than
                // dropping.
                var unit = _link.ResolveSpawn(pending.Notice.SpawnId);
                var npc = unit != null ? unit.GetComponent<Npc>() : null;
                if (npc == null || npc.unitSO == null)
                {
                    // The replicated unit may not exist yet; wait until the notice times out.
                    if (Time.time >= pending.GiveUpAt) { _clientPending.RemoveAt(i); NoticesDropped++; }
                    continue;
                }
                // Once the unit resolves, the notice is consumed whether or not it matches.
                _clientPending.RemoveAt(i);
                // The spawn id now names a unit of another type, so applying the notice would
                // mutate the wrong unit.
                if (npc.unitSO.id.value != pending.Notice.UnitId) { NoticesDropped++; continue; }
                // The marker is added once only, so a repeated notice keeps the first spawn time
                // and reason.
                if (npc.GetComponent<DynamicPressureSpawnMarker>() == null)
                {
                    var marker = npc.gameObject.AddComponent<DynamicPressureSpawnMarker>();
                    marker.sourceUnitSo = npc.unitSO;
                    marker.spawnTime = Time.time;
                    marker.spawnPosition = npc.transform.position;
                    marker.spawnReason = "Host";
                }
                var mutation = (MutationDefinitions)pending.Notice.Mutation;
                // A dead unit gets no mutation, yet the notice still counts as applied.
                if (mutation != MutationDefinitions.None && npc.IsAlive) npc.ToggleMutation(mutation, true);
                NoticesApplied++;
            }
        }

        private struct ClientPending
        {
            public SpawnNotice Notice;
            public float GiveUpAt;
        }

        private struct HostPending
        {
            public Npc Npc;
            public ushort UnitId;
            public int Mutation;
            public float GiveUpAt;
        }
    }
}
