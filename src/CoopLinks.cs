using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Finds out which co-op mod, if any, is installed. Dynamic Pressure is
    /// fine on its own, so the answer is never an error.
    /// </summary>
    internal static class CoopLinks
    {
        public const string TogetherGuid = "com.branedor.sulfur.together";
        private static readonly Version TogetherMinimum = new Version(1, 4, 0);

        public static ICoopLink Create(ManualLogSource log)
        {
            PluginInfo info;
            // A missing entry and a null one both mean solo play.
            if (!Chainloader.PluginInfos.TryGetValue(TogetherGuid, out info) || info == null)
                return new OfflineLink();

            Version version = info.Metadata.Version;
            // Versions before 1.4.0 are refused with a warning, so the player knows why spawns
            // won't sync.
            if (version < TogetherMinimum)
            {
                log.LogWarning("SULFUR Together " + version + " is older than " + TogetherMinimum
                    + ". Dynamic Pressure won't sync in co-op, so each player may get enemies only "
                    + "they can see. Update SULFUR Together.");
                return new OfflineLink();
            }

            try
            {
                ICoopLink link = CreateTogether();
                log.LogInfo("Co-op: using SULFUR Together " + version + ".");
                return link;
            }
            catch (Exception e)
            {
                //  A refused hook or some other completely unexpected state.
                //  Solo play doesn't depend on any of this.
                log.LogWarning("Co-op: couldn't hook into SULFUR Together " + version
                    + ": " + e.GetType().Name + ": " + e.Message);
                return new OfflineLink();
            }
        }

        /// <summary>
        /// Kept out of Create so that TogetherLink, which depends on the other mod, is resolved
        /// when this method is compiled. A failure then surfaces as an exception from this call and
        /// reaches the catch in Create.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ICoopLink CreateTogether()
        {
            return new TogetherLink();
        }
    }
}
