/*
 * Implements the co-op link for solo play: the role is Offline, sends return false, spawn ids are
 * 0 and resolve to null.
 */
using System;
using UnityEngine;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Stands in when no co-op mod is available: nothing is sent or resolved.
    /// </summary>
    internal sealed class OfflineLink : ICoopLink, IDisposable
    {
        public CoopRole Role { get { return CoopRole.Offline; } }

        public string Name { get { return "None"; } }

        public event Action<byte[]> FromHost
        {
            // Handlers are discarded, so FromHost never fires.
            add { }
            remove { }
        }

        public bool SendToClients(byte[] payload)
        {
            return false;
        }

        public void DeclareSpawner(MonoBehaviour owner)
        {
        }

        /// <summary>
        /// 0 is refused by CoopProtocol.TryDecode, so it never names a shared spawn.
        /// </summary>
        public int GetSpawnId(Component unit)
        {
            return 0;
        }

        public Component ResolveSpawn(int spawnId)
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
