using PerfectRandom.Sulfur.Core.LevelGeneration;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Diagnostic tag carried by every Dynamic Pressure NPC, so that other code
    /// can recognise and label these spawns.
    /// Attached to each unit the director spawns, recording what, where, when and why.
    /// </summary>
    public sealed class DynamicPressureSpawnMarker : MonoBehaviour
    {
        /// <summary>
        /// Filled in when the unit is spawned.
        /// </summary>
        public UnitSO sourceUnitSo;
        public float spawnTime;
        public Vector3 spawnPosition;
        /// <summary>
        /// The client path in CoopSync sets only unit, time, position and reason. spawnRoom and
        /// waveId keep their defaults there.
        /// </summary>
        public Room spawnRoom;
        public string spawnReason;
        public int waveId;
        /// <summary>
        /// -1 marks that no target time has been recorded.
        /// -1 until the unit first picks a target.
        /// </summary>
        public float firstTargetTime = -1f;
    }
}
