using System;
using System.Collections.Generic;
using System.Linq;
using Com.Ixrevio.Iluton;
using Xunit;

namespace Iluton.Tests
{
    public class JudgmentTests
    {
        public JudgmentTests()
        {
            TestSetup.Registry();
            IlutonConfiguare.InitializeConfiguare();
        }

        // Feeds packets with ids 1..n whose RSSI follow rssiOf(i) (the tag's signal, positive as the dongle reports it).
        private static IlutonJudgment Feed(int count, Func<int, double> rssiOf)
        {
            var judgment = new IlutonJudgment(30);
            for (int i = 1; i <= count; i++) judgment.AddRecord(i, rssiOf(i));
            return judgment;
        }

        [Fact]
        public void TagWalkingAwayIsJudgedLock()
        {
            var judgment = Feed(10, i => 60 + 5 * i);
            Assert.True(judgment.AdjudgeLock());
            Assert.False(judgment.AdjudgeUnlock());
        }

        [Fact]
        public void TagComingCloseIsJudgedUnlock()
        {
            var judgment = Feed(10, i => 60 - 3 * i);
            Assert.True(judgment.AdjudgeUnlock());
            Assert.False(judgment.AdjudgeLock());
        }

        [Fact]
        public void TooFewPacketsAreJudgedNeither()
        {
            var judgment = Feed(5, i => 60 + 5 * i);
            Assert.False(judgment.AdjudgeLock());
            Assert.False(judgment.AdjudgeUnlock());
        }

        [Fact]
        public void LostPacketsCountAsWeakSignal()
        {
            // Close packets, then a gap of 10 ids: the missing ones count as -96 dBm, so the tag looks gone.
            var judgment = Feed(10, i => 40);
            judgment.AddRecord(21, 40);
            Assert.True(judgment.AdjudgeLock());
        }

        [Fact]
        public void ResetCounterJumpClearsTheSeries()
        {
            var judgment = Feed(10, i => 60 + 5 * i);
            // The tag restarted: reset counter 1, sequence 1. Old readings are dropped, so it is close again.
            for (int i = 1; i <= 6; i++) judgment.AddRecord((1L << 32) + i, 40);
            Assert.False(judgment.AdjudgeLock());
        }

        [Fact]
        public void UnlockDistanceMovesTheBoundaries()
        {
            var judgment = new IlutonJudgment(30);
            Assert.Equal(5.0, judgment.UnlockDistance);
            judgment.UnlockDistance = 8;
            Assert.Equal(8.0, judgment.UnlockDistance);
            judgment.UnlockDistance = 11;
            Assert.Equal(8.0, judgment.UnlockDistance);
        }
    }

    public class ConfiguareTests
    {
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
            Assert.True(IlutonConfiguare.GetIlutonTag(0x1234, out var tag));
            Assert.Equal("first", tag.Name);
            Assert.Equal("secret", Encryptor.DecryptStringFromBytes_Aes(IlutonConfiguare.GetPassword(Sid)));
            Assert.Equal(10, IlutonConfiguare.GetLockTimeSetting());

            // The console reads the stored password back through the lock controller.
            Assert.True(new IlutonLockController().RequestGetPassword(Sid, out string password));
            Assert.Equal("secret", password);

            Assert.True(IlutonConfiguare.DeleteUserConfiguare(Sid));
            Assert.Null(IlutonConfiguare.GetPassword(Sid));
            Assert.Equal(0, IlutonConfiguare.GetTagIDSelected(Sid));
        }

        [Fact]
        public void UnlockDistanceOutsideZeroToTenIsRefused()
        {
            TestSetup.Registry();
            IlutonConfiguare.InitializeConfiguare();
            Assert.False(IlutonConfiguare.SetUnlockDistance(-1));
            Assert.False(IlutonConfiguare.SetUnlockDistance(10.5));
            Assert.True(IlutonConfiguare.SetUnlockDistance(10));
        }
    }

    public class EncryptorTests
    {
        [Fact]
        public void PipeBufferRoundTripsEscapedBytes()
        {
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
            Assert.Empty(Encryptor.DecodeBufferNamedPipe(buffer));
        }

        [Fact]
        public void AesStringRoundTrip()
        {
            var cipher = Encryptor.EncryptStringToBytes_Aes("pässword 123");
            Assert.NotEqual(cipher, Encryptor.EncryptStringToBytes_Aes("pässword 123"));
            Assert.Equal("pässword 123", Encryptor.DecryptStringFromBytes_Aes(cipher));
        }
    }
}
