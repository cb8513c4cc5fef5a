/*
 * Drives the example host through boss and co-op scenarios and checks the printed log, then
 * exercises CoopProtocol directly. The scenario tests feed host commands through Play, which
 * returns each batch's console output, so assertions search that text. The host and client tests
 * add up output across batches to count messages over time. The last test needs no host: it checks
 * that encoding round-trips and that decoding rejects bad ids, short buffers, out-of-range gauges
 * and unknown versions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Branedor.Sulfur.DynamicPressure;
using Xunit;

namespace DynamicPressure.Tests
{
    public class BossAndCoopTests
    {
        /// <summary>
        /// On an ordinary run Light gives 600 and Nightmare 1800, three times as much; with endless
        /// on, Heavy gives the same 600 as Light, so challenge runs skip the scaling.
        /// </summary>
        [Theory]
        [InlineData("Nightmare", "", "1800/1800")]
        [InlineData("Light", "", "600/600")]
        [InlineData("Heavy", "endless on", "600/600")]
        public void BossesAreScaledByTheLevelsStyleExceptInAChallengeRun(string style, string run, string health)
        {
            using (Play play = new Play())
            {
                // Style is set, and endless mode switched on when given, before the level loads.
                play.Run("start", "set General PressureStyle " + style, run, "level 6", "room 2", "wait 0.1", "hit 0");
                Assert.Contains("boss GoblinChieftain health " + health, play.Run("boss"));
            }
        }

        [Fact]
        public void TheHostAnnouncesEachReinforcementAndItsBossGauge()
        {
            using (Play play = new Play())
            {
                // With the host role and spawn-decision logging on, every director spawn prints a
                // 'Spawned <unit>' line beside the matching outgoing co-op message.
                string log = play.Run("together 1.4.0", "role host", "start", "set Debug Overlay LogSpawnDecisions true",
                    "set General PressureStyle Heavy", "level 6", "room 2", "wait 0.1");
                // Entering the boss room sends the boss gauge message at once; after three kills
                // and a 2.1 second wait exactly one more copy has gone out, which the count below
                // checks.
                Assert.Contains("[Together] send branedor.sulfur.dynamicpressure 010200000040", log);
                log += play.Run("kill", "kill", "kill", "wait 2.1");
                Assert.Equal(2, Regex.Matches(log, "010200000040").Count);
                log += play.Run("wait 20");
                // Each spawn must pair with one twelve-byte notice: two header bytes, then the
                // spawn id read as an Int32 from offset 2 and the unit id as a UInt16 from offset
                // 6.
                string[] spawned = Regex.Matches(log, @"Spawned (\w+) ").Select(m => m.Groups[1].Value).ToArray();
                MatchCollection notices = Regex.Matches(log, "send branedor.sulfur.dynamicpressure 0101([0-9A-F]{20})\n");
                Assert.NotEmpty(spawned);
                Assert.Equal(spawned.Length, notices.Count);
                foreach (Match notice in notices)
                {
                    byte[] bytes = Convert.FromHexString("0101" + notice.Groups[1].Value);
                    // Spawn ids are only checked to fall between 1 and the number of spawns, not
                    // to be in order; the unit id must resolve through the asset table to one of
                    // the logged names.
                    Assert.InRange(BitConverter.ToInt32(bytes, 2), 1, spawned.Length);
                    Assert.Contains(PerfectRandom.Sulfur.Core.AssetAccess.GetAsset(new PerfectRandom.Sulfur.Core.Units.UnitId(BitConverter.ToUInt16(bytes, 6))).name, spawned);
                }
            }
        }

        [Fact]
        public void AClientTagsReplicasFollowsTheGaugeAndSendsNothingOfItsOwn()
        {
            using (Play play = new Play())
            {
                // As a client, the same level and kills must spawn nothing locally, since
                // reinforcements come only from the host.
                string log = play.Run("together 1.4.0", "role client", "start", "set Debug Overlay LogSpawnDecisions true",
                    "level 6", "room 2", "wait 0.1", "kill", "kill", "kill", "wait 30");
                // Where a host's director would spawn, the client's own stays off.
                Assert.DoesNotContain("] Spawned", log);
                // The replica lines stand for units the host created and the fromhost lines
                // deliver host messages; the two copies with a different leading byte must give a
                // single 'message version 2' line, not one per message.
                log = play.Run("boss", "replica 1 5", "replica 2 4", "replica 3 3",
                    "fromhost 010101000000050001000000",
                    "fromhost 010102000000050000000000",
                    "fromhost 010103000000030009000000",
                    "fromhost 010200004040",
                    "fromhost 020200004040", "fromhost 020200004040",
                    "wait 30", "units");
                // The trailing newline in the next two expectations makes those lines end right
                // after health, with no marker or mutation text. The boss at 1800 shows the client
                // following the host's gauge rather than its own default Light style.
                Assert.Contains("GoblinWizardFire room 2 health 60/60 marker Host mutations Armored", log);
                Assert.Contains("GoblinWizardElectricity room 2 health 60/60\n", log);
                Assert.Contains("GoblinArcher room 2 health 50/50\n", log);
                Assert.Contains("GoblinChieftain room 2 health 1800/1800", log);
                Assert.Single(Regex.Matches(log, "message version 2"));
            }
        }

        [Fact]
        public void TheProtocolRoundTripsAndRefusesWhatItCannotTrust()
        {
            // A spawn notice encodes to twelve bytes and decodes back to the same spawn id, unit
            // id and mutation.
            byte[] notice = CoopProtocol.Encode(new SpawnNotice { SpawnId = 7, UnitId = 12, Mutation = 2 });
            Assert.Equal(12, notice.Length);
            Assert.True(CoopProtocol.TryReadKind(notice, out CoopMessageKind kind, out byte version));
            Assert.Equal(CoopMessageKind.SpawnNotice, kind);
            Assert.True(CoopProtocol.TryDecode(notice, out SpawnNotice back));
            Assert.Equal((7, (ushort)12, 2), (back.SpawnId, back.UnitId, back.Mutation));
            // Spawn id 0 is refused, and so is a buffer one byte short.
            Assert.False(CoopProtocol.TryDecode(CoopProtocol.Encode(new SpawnNotice { SpawnId = 0, UnitId = 12 }), out _));
            Assert.False(CoopProtocol.TryDecode(notice.Take(11).ToArray(), out _));

            Assert.True(CoopProtocol.TryDecodeBossHealth(CoopProtocol.EncodeBossHealth(2.5f), out float gauge));
            Assert.Equal(2.5f, gauge);
            // The boss gauge round-trips 2.5 but 4 and NaN are refused on decode, even though the
            // encoder produced them.
            Assert.False(CoopProtocol.TryDecodeBossHealth(CoopProtocol.EncodeBossHealth(4f), out _));
            Assert.False(CoopProtocol.TryDecodeBossHealth(CoopProtocol.EncodeBossHealth(float.NaN), out _));

            // TryReadKind still reports the version byte it saw when it refuses a message, and
            // reports 0 for a null buffer.
            Assert.False(CoopProtocol.TryReadKind(new byte[] { 2, 1 }, out _, out version));
            Assert.Equal(2, version);
            Assert.False(CoopProtocol.TryReadKind(null, out _, out version));
            Assert.Equal(0, version);
        }
    }
}
