using UnityEngine;
using PerfectRandom.Sulfur.Core.LevelGeneration;
using PerfectRandom.Sulfur.Core.Units;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>Attached to each unit the director spawns, recording what, where, when and why.</summary>
    public sealed class DynamicPressureSpawnMarker : MonoBehaviour
    {
        /// <summary>
        /// Filled in when the unit is spawned.
        /// </summary>
        public UnitSO sourceUnitSo;
        public float spawnTime;
        public Vector3 spawnPosition;
        public Room spawnRoom;
        public string spawnReason;
        public int waveId;
        /// <summary>
        /// -1 until the unit first picks a target.
        /// </summary>
        public float firstTargetTime = -1f;
    }
}
