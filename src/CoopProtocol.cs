/*
 * Packs two co-op messages into byte arrays that start with a version byte and a kind byte, and
 * reads them back. A receiver calls TryReadKind to check the header and learn the kind, then the
 * matching decoder, which checks only the exact length and the values after the header.
 */
using System.IO;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Dynamic Pressure's own messages for the co-op sync channel.
    /// </summary>
    internal static class CoopProtocol
    {
        public const byte Version = 1;

        /// <summary>"Spawn this" and nothing more. No coordinates cross the wire.</summary>
        private const int SpawnNoticeLength = 12;

        /// <summary>
        /// Version byte, kind byte and a 4-byte float: 1 + 1 + 4 = 6.
        /// </summary>
        private const int BossHealthLength = 6;

        /// <summary>
        /// TryDecode reads SpawnId at offset 2, UnitId at 6 and Mutation at 8, so the fields
        /// written here must take 4, 2 and 4 bytes to total SpawnNoticeLength's 12.
        /// </summary>
        public static byte[] Encode(SpawnNotice notice)
        {
            using (MemoryStream stream = new MemoryStream(SpawnNoticeLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Version);
                writer.Write((byte)CoopMessageKind.SpawnNotice);
                writer.Write(notice.SpawnId);
                writer.Write(notice.UnitId);
                writer.Write(notice.Mutation);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeBossHealth(float multiplier)
        {
            using (MemoryStream stream = new MemoryStream(BossHealthLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Version);
                writer.Write((byte)CoopMessageKind.BossHealth);
                writer.Write(multiplier);
                return stream.ToArray();
            }
        }

        public static bool TryReadKind(byte[] payload, out CoopMessageKind kind, out byte version)
        {
            kind = default(CoopMessageKind);
            // The version is reported even on failure, 0 for a null or empty payload, so a caller
            // can tell another protocol version from a malformed message.
            version = payload != null && payload.Length > 0 ? payload[0] : (byte)0;
            if (payload == null || payload.Length < 2 || version != Version)
                return false;
            kind = (CoopMessageKind)payload[1];
            return true;
        }

        public static bool TryDecode(byte[] payload, out SpawnNotice notice)
        {
            notice = default(SpawnNotice);
            if (payload == null || payload.Length != SpawnNoticeLength)
                return false;

            notice.SpawnId = System.BitConverter.ToInt32(payload, 2);
            notice.UnitId = System.BitConverter.ToUInt16(payload, 6);
            notice.Mutation = System.BitConverter.ToInt32(payload, 8);
            // Fields are filled even when false is returned; a SpawnId of 0 or below or a UnitId
            // of 0 is refused.
            return notice.SpawnId > 0 && notice.UnitId != 0;
        }

        public static bool TryDecodeBossHealth(byte[] payload, out float multiplier)
        {
            multiplier = 0f;
            if (payload == null || payload.Length != BossHealthLength)
                return false;

            multiplier = System.BitConverter.ToSingle(payload, 2);
            return !float.IsNaN(multiplier) && !float.IsInfinity(multiplier)
                && multiplier >= BossHealthScaler.MinMultiplier && multiplier <= BossHealthScaler.MaxMultiplier;
        }
    }
}
