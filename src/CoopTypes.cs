using System;
using UnityEngine;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Transport to the co-op mod, or none: what CoopSync and CoopLinks need of it.
    /// </summary>
    internal interface ICoopLink
    {
        CoopRole Role { get; }
        string Name { get; }
        event Action<byte[]> FromHost;
        bool SendToClients(byte[] payload);
        void DeclareSpawner(MonoBehaviour owner);
        int GetSpawnId(Component unit);
        Component ResolveSpawn(int spawnId);
    }

    internal enum CoopRole
    {
        Offline,
        Host,
        Client
    }

    /// <summary>
    /// Byte 1 of every CoopProtocol message.
    /// </summary>
    internal enum CoopMessageKind : byte
    {
        SpawnNotice = 1,
        BossHealth = 2
    }

    /// <summary>
    /// The host's word that a replicated unit is one of its reinforcements.
    /// </summary>
    internal struct SpawnNotice
    {
        public int SpawnId;
        public ushort UnitId;
        public int Mutation;
    }
}
