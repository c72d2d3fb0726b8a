/*
 * Tests for the shared library: the lock/unlock judgment over a series of signal readings, the
 * per-user configuration store, the lock controller's add-card timeout, the file logger, and the
 * Encryptor helpers. The configuration and judgment tests first run TestSetup.Registry and
 * InitializeConfiguare. The lock controller test reaches private fields and the data handler
 * through reflection, so it can inject pipe messages without a pipe. Probe.Made is static and is
 * never reset, so it spans the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Com.Ixrevio.Iluton;
using Xunit;

namespace Iluton.Tests
{
    public class JudgmentTests
    {
        public JudgmentTests()
        {
            // These run before every judgment test, because xUnit builds a fresh instance of this
            // class per test.
            TestSetup.Registry();
            IlutonConfiguare.InitializeConfiguare();
        }

        // Feeds packets with ids 1..n whose RSSI follow rssiOf(i) (the tag's signal, positive as the dongle reports it).
        private static IlutonJudgment Feed(int count, Func<int, double> rssiOf)
        {
            var judgment = new IlutonJudgment(30);
            // The ids are consecutive, so no packets count as lost.
            for (int i = 1; i <= count; i++) judgment.AddRecord(i, rssiOf(i));
            return judgment;
        }

        [Fact]
        public void TagWalkingAwayIsJudgedLock()
        {
            // The readings are 65, 70 … 110. The value grows as the signal weakens, so a rising
            // series means the tag is moving off.
            var judgment = Feed(10, i => 60 + 5 * i);
            Assert.True(judgment.AdjudgeLock());
            Assert.False(judgment.AdjudgeUnlock());
        }

        [Fact]
        public void TagComingCloseIsJudgedUnlock()
        {
            // The readings are 57, 54 … 30, so the signal is getting stronger.
            var judgment = Feed(10, i => 60 - 3 * i);
            Assert.True(judgment.AdjudgeUnlock());
            Assert.False(judgment.AdjudgeLock());
        }

        [Fact]
        public void TooFewPacketsAreJudgedNeither()
        {
            // The same rising series as the lock test, but only five packets, and that yields no
            // verdict either way.
            var judgment = Feed(5, i => 60 + 5 * i);
            Assert.False(judgment.AdjudgeLock());
            Assert.False(judgment.AdjudgeUnlock());
        }

        [Fact]
        public void LostPacketsCountAsWeakSignal()
        {
            // Close packets, then a gap of 10 ids: the missing ones count as -96 dBm, so the tag looks gone.
            var judgment = Feed(10, i => 40);
            // Ids 11 to 20 never arrived, and those ten gaps count as weak readings.
            judgment.AddRecord(21, 40);
            Assert.True(judgment.AdjudgeLock());
        }

        [Fact]
        public void ResetCounterJumpClearsTheSeries()
        {
            var judgment = Feed(10, i => 60 + 5 * i);
            // The tag restarted: reset counter 1, sequence 1. Old readings are dropped, so it is close again.
            for (int i = 1; i <= 6; i++) judgment.AddRecord((1L << 32) + i, 40);
            // Had the ten rising readings been kept, this series would still look like a tag
            // walking away.
            Assert.False(judgment.AdjudgeLock());
        }

        [Fact]
        public void UnlockDistanceMovesTheBoundaries()
        {
            var judgment = new IlutonJudgment(30);
            Assert.Equal(5.0, judgment.UnlockDistance);
            judgment.UnlockDistance = 8;
            Assert.Equal(8.0, judgment.UnlockDistance);
            // A value over 10 is refused and the previous value stays, rather than being clamped.
            judgment.UnlockDistance = 11;
            Assert.Equal(8.0, judgment.UnlockDistance);
        }
    }

    public class ConfiguareTests
    {
        /// <summary>
        /// A SID shaped like a local user's, used as the key for every per-user setting.
        /// </summary>
        private const string Sid = "S-1-5-21-1111-2222-3333-1001";

        private static IlutonTagLicense Tag(long id, string name) => new IlutonTagLicense
        {
            TagID = id, Name = name, Email = name + "@example.com", Note = "",
            Address = new byte[] { 1, 2, 3, 4, 5 }, Key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray(),
            StartDate = new DateTime(2026, 1, 1), EndDate = new DateTime(2027, 1, 1)
        };

        [Fact]
        public void KeepsUserTagsPasswordSelectionAndSettings()
        {
            TestSetup.Registry();
            IlutonConfiguare.InitializeConfiguare();
            Assert.True(IlutonConfiguare.SetIlutonTagConfiguare(Sid, new List<IlutonTagLicense> { Tag(0x1234, "first"), Tag(0x5678, "second") }));
            Assert.True(IlutonConfiguare.SetPasswordUser(Sid, "secret"));
            Assert.True(IlutonConfiguare.SetTagSelected(Sid, 0x5678));
            Assert.True(IlutonConfiguare.SetLockTimeSetting(10));

            var tags = IlutonConfiguare.GetIlutonTagConfiguare(Sid);
            Assert.Equal(new long[] { 0x1234, 0x5678 }, tags.Select(t => t.TagID).OrderBy(t => t));
            Assert.Equal(0x5678, IlutonConfiguare.GetTagIDSelected(Sid));
            // The tag is found by its id alone, with no SID.
            Assert.True(IlutonConfiguare.GetIlutonTag(0x1234, out var tag));
            Assert.Equal("first", tag.Name);
            // GetPassword returns the AES bytes as stored, and Encryptor turns them back into
            // text.
            Assert.Equal("secret", Encryptor.DecryptStringFromBytes_Aes(IlutonConfiguare.GetPassword(Sid)));
            Assert.Equal(10, IlutonConfiguare.GetLockTimeSetting());

            // The console reads the stored password back through the lock controller.
            Assert.True(new IlutonLockController().RequestGetPassword(Sid, out string password));
            Assert.Equal("secret", password);

            // Saving a shorter list unpairs the cards left out; the password stays.
            Assert.True(IlutonConfiguare.SetIlutonTagConfiguare(Sid, new List<IlutonTagLicense> { Tag(0x5678, "second") }, 1));
            Assert.Equal(new long[] { 0x5678 }, IlutonConfiguare.GetIlutonTagConfiguare(Sid).Select(t => t.TagID));
            // A list that drops 0x5678 and brings back 0x1234 replaces the stored list entirely,
            // rather than merging with it.
            Assert.True(IlutonConfiguare.SetIlutonTagConfiguare(Sid, new List<IlutonTagLicense> { Tag(0x1234, "first") }));
            Assert.Equal(new long[] { 0x1234 }, IlutonConfiguare.GetIlutonTagConfiguare(Sid).Select(t => t.TagID));
            Assert.Equal("secret", Encryptor.DecryptStringFromBytes_Aes(IlutonConfiguare.GetPassword(Sid)));

            Assert.True(IlutonConfiguare.DeleteUserConfiguare(Sid));
            // Deleting the user clears the password to null and the selected card to 0.
            Assert.Null(IlutonConfiguare.GetPassword(Sid));
            Assert.Equal(0, IlutonConfiguare.GetTagIDSelected(Sid));
        }

        [Fact]
        public void UnlockDistanceOutsideZeroToTenIsRefused()
        {
            TestSetup.Registry();
            IlutonConfiguare.InitializeConfiguare();
            // The accepted range is 0 to 10 with both ends included: -1 and 10.5 are refused, and
            // 10 is accepted.
            Assert.False(IlutonConfiguare.SetUnlockDistance(-1));
            Assert.False(IlutonConfiguare.SetUnlockDistance(10.5));
            Assert.True(IlutonConfiguare.SetUnlockDistance(10));
        }
    }

    public class LockControllerTests
    {
        [Fact]
        public void AfterTheAddCardTimeoutAScanIsReportedAndNothingIsLocked()
        {
            var controller = new IlutonLockController();
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Private members are reached by reflection: the command table, the add-card timer
            // (shortened to 100 ms here), and the handler the pipe would call.
            var commands = (Dictionary<IlutonLockControllerCommand, byte[]>)typeof(IlutonLockController).GetField("CommandLock", flags).GetValue(controller);
            ((System.Timers.Timer)typeof(IlutonLockController).GetField("timerAddLicenceTimeout", flags).GetValue(controller)).Interval = 100;
            Action<byte[][]> receive = datas => typeof(IlutonLockController).GetMethod("LockClient_DataReceived", flags).Invoke(controller, new object[] { datas });
            var scans = new List<bool>();
            int checks = 0;
            controller.ScanResultReceived += (type, found) => scans.Add(found);
            controller.CheckStatusCardAction += () => checks++;

            // Each message is an array of parts: the command bytes first, then any argument.
            receive(new[] { commands[IlutonLockControllerCommand.LockWorkStation] });
            // Waits well past the 100 ms timer so that its timeout has fired before the poll
            // arrives.
            Thread.Sleep(500);
            // A poll carrying 0x01 after the timeout gives one card-status check and one scan
            // reported as found.
            receive(new[] { commands[IlutonLockControllerCommand.ConnectPollPacket], new byte[] { 0x01 } });
            Assert.Equal(1, checks);
            Assert.Equal(new[] { true }, scans);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void LinesLoggedBeforeTheSourceIsSetReachTheFile()
        {
            IlutonLoggerFile.SetSource("");   // a folder, not a file: no source
            var text = "before the source " + Guid.NewGuid();
            // This line is logged while no file source is set.
            IlutonLogger.GetLogger("LoggerTests").Info(text);
            // The sleeps leave the logger time to write, because the test relies on timing rather
            // than on a flush call.
            Thread.Sleep(700);

            var name = "test-" + Guid.NewGuid().ToString("N") + ".log";
            IlutonLoggerFile.SetSource(name);
            IlutonLoggerFile.SetSource(name);   // Mono refuses the new file's ACL the first time
            Thread.Sleep(1200);
            // The log goes under CommonApplicationData\ILUTon\Logs, in a folder named by today's
            // date.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ILUTon", "Logs", DateTime.Now.ToString("yyyyMMdd"), name);
            Assert.Contains(text, File.ReadAllText(file));
            File.Delete(file);
        }
    }

    public class EncryptorTests
    {
        [Serializable]
        public class Probe
        {
            /// <summary>
            /// Set only when a Probe is deserialized, so it tells whether reading the file created
            /// one.
            /// </summary>
            public static bool Made;

            [OnDeserialized]
            private void Deserialized(StreamingContext context) => Made = true;
        }

        [Fact]
        public void LicenceFileReadsBackAndOtherTypesAreNotCreated()
        {
            var file = Path.GetTempFileName();
            Encryptor.EncryptObjectToFile(new List<IlutonTagLicense> { new IlutonTagLicense { TagID = 7, Name = "card", StartDate = new DateTime(2026, 1, 1) } }, file);
            // The list must read back with exactly one entry, holding its id, name and start date.
            var licence = Assert.Single(Encryptor.DecryptObjectFromFile<List<IlutonTagLicense>>(file));
            Assert.Equal(new object[] { 7L, "card", new DateTime(2026, 1, 1) }, new object[] { licence.TagID, licence.Name, licence.StartDate });

            // The file now holds a Probe, not a licence list. The reader returns null, and because
            // Made stays false, no Probe was ever built.
            Encryptor.EncryptObjectToFile(new Probe(), file);
            Assert.Null(Encryptor.DecryptObjectFromFile<List<IlutonTagLicense>>(file));
            Assert.False(Probe.Made);
            File.Delete(file);
        }

        [Fact]
        public void PipeBufferRoundTripsEscapedBytes()
        {
            // The parts are a run of high bytes plus zero, an empty part, and plain bytes. The
            // round trip must keep all three parts, the empty one included.
            var parts = new[] { new byte[] { 0xFB, 0xFC, 0xFD, 0xFE, 0xFF, 0x00 }, new byte[0], new byte[] { 1, 2, 3 } };
            var decoded = Encryptor.DecodeBufferNamedPipe(Encryptor.EncodeBufferNamedPipe(parts));
            Assert.Equal(parts, decoded);
        }

        [Theory]
        [InlineData(new byte[] { 0x01, 0xFB, 0xFE })]
        [InlineData(new byte[] { 0xFF, 0xFD, 0x01, 0xFB })]
        [InlineData(new byte[] { 0xFF, 0xFD, 0xFC, 0x01, 0xFB, 0xFE, 0x02 })]
        public void MalformedPipeBufferIsRejected(byte[] buffer)
        {
            // A malformed buffer decodes to an empty result instead of throwing.
            Assert.Empty(Encryptor.DecodeBufferNamedPipe(buffer));
        }

        [Fact]
        public void AesStringRoundTrip()
        {
            var cipher = Encryptor.EncryptStringToBytes_Aes("pässword 123");
            // Encrypting the same text twice gives different bytes, so the output is not
            // deterministic, and it still decrypts, non-ASCII characters included.
            Assert.NotEqual(cipher, Encryptor.EncryptStringToBytes_Aes("pässword 123"));
            Assert.Equal("pässword 123", Encryptor.DecryptStringFromBytes_Aes(cipher));
        }
    }
}
