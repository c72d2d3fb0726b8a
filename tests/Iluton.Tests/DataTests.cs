/*
 * Unit tests for the data side: packet and tag-payload decoding, the CSV day log, the two SQLite
 * wrappers, and the work-diary service's error path. Each SQLiteTests instance owns a fresh
 * temporary database file that Dispose deletes, and xUnit builds one instance per test, so the
 * SQLite tests never share tables. The service test pairs the service with a store whose Commit
 * throws, to show the error reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Com.Ixrevio.Iluton;
using Com.Ixrevio.Iluton.Data.Infrastructure;
using Com.Ixrevio.Iluton.Data.Models;
using Com.Ixrevio.Iluton.Data.Repositories;
using Com.Ixrevio.Iluton.Data.Services;
using Xunit;

namespace Iluton.Tests
{
    public class PacketTests
    {
        [Fact]
        public void ReceiverPacketDecodesCommandPidAndData()
        {
            // Bytes 0x02 0x01 give TagPacket, bytes 0x34 0x12 read little-endian give PID 0x1234,
            // and every byte after the first four is data.
            var packet = new IlutonReceiverPacket(new byte[] { 0x02, 0x01, 0x34, 0x12, 9, 8 });
            Assert.Equal(IlutonReceiverCommand.TagPacket, packet.CommandType);
            Assert.Equal(0x1234, packet.PID);
            Assert.Equal(new byte[] { 9, 8 }, packet.Data);
        }

        [Fact]
        public void ReceiverPacketRejectsUnknownCommandAndShortPacket()
        {
            // A frame shorter than the four header bytes, and a null frame, both give
            // ArgumentException rather than another exception type.
            Assert.Throws<ArgumentException>(() => new IlutonReceiverPacket(new byte[] { 0x7F, 0x7F, 0, 0 }));
            Assert.Throws<ArgumentException>(() => new IlutonReceiverPacket(new byte[] { 0x02, 0x01, 0 }));
            Assert.Throws<ArgumentException>(() => new IlutonReceiverPacket(null));
        }

        [Fact]
        public void TagPacketDecodesCountersBatteryAndDevice()
        {
            // A 32-byte tag payload. Only the offsets written below matter, and the rest stay
            // zero.
            var data = new byte[32];
            // The sequence number 5 is at offset 0 and the reset counter 1 is at offset 4.
            // PacketID joins them as (1 << 32) + 5 = 4294967301.
            BitConverter.GetBytes(5u).CopyTo(data, 0);
            BitConverter.GetBytes(1u).CopyTo(data, 4);
            // The battery value is a ushort at offset 8, the device id is eight bytes starting at
            // offset 16, and the prefix address is the single byte at offset 28.
            BitConverter.GetBytes((ushort)700).CopyTo(data, 8);
            BitConverter.GetBytes(0x1122334455L).CopyTo(data, 16);
            data[28] = 0xE7;
            var packet = new IlutonTagPacket(data);
            Assert.Equal(4294967301L, packet.PacketID);
            Assert.Equal(700, packet.BatteryConvert);
            Assert.Equal(0x1122334455L, packet.DeviceID);
            Assert.Equal(0xE7, packet.PrefixAddress);
            // An empty payload is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new IlutonTagPacket(new byte[0]));
        }
    }

    public class CsvLoggerTests
    {
        [Fact]
        public void WritesHeaderAndOneRowPerEvent()
        {
            // A unique name keeps the log file apart from other runs, since the name is part of
            // the file name.
            var name = "Tester" + Guid.NewGuid().ToString("N");
            var logger = new CSVLogger();
            logger.Init(name, "tester@example.com");
            // The rows are stamped 9:00 and 12:00 today, so the two rows land in today's file.
            var day = DateTime.Now.Date.AddHours(9);
            logger.AddInfo(day, "Unlock");
            logger.AddInfo(day.AddHours(3), "Lock");
            logger.End();

            // The file sits under CommonApplicationData\ILUTon and is named date_name_email.csv.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ILUTon",
                day.ToString("yyyy-MM-dd") + "_" + name + "_tester@example.com.csv");
            var lines = File.ReadAllLines(file);
            File.Delete(file);
            // Three header lines are expected, name, email and today's date, then one "yyyy-MM-dd
            // HH:mm:ss,event" row per AddInfo call, in call order.
            Assert.Equal(new[] { name, "tester@example.com", DateTime.Now.ToString("yyyy-MM-dd"),
                day.ToString("yyyy-MM-dd") + " 09:00:00,Unlock", day.ToString("yyyy-MM-dd") + " 12:00:00,Lock" }, lines);
        }
    }

    public class SQLiteTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "iluton-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Builds a tag with a fixed 5-byte address and a 16-byte key, so that the byte columns can
        /// be checked after a round trip.
        /// </summary>
        private static IlutonTag Tag(long id) => new IlutonTag
        {
            TagID = id, Address = new byte[] { 1, 2, 3, 4, 5 }, Key = new byte[16], GroupID = 1, LicenseID = 2, LicenseVersion = 3,
            StartDate = new DateTime(2026, 1, 1), EndDate = new DateTime(2027, 1, 1)
        };

        [Fact]
        public void EnumeratorCreatesInsertsQueriesUpdatesAndRemoves()
        {
            var db = new SQLiteEnumerator(file);
            Assert.False(db.IsCreated<IlutonTag>());
            Assert.True(db.Create<IlutonTag>());
            Assert.True(db.IsCreated<IlutonTag>());
            // Create returns false for a table that already exists.
            Assert.False(db.Create<IlutonTag>());

            Assert.True(db.Insert(Tag(1)));
            Assert.True(db.Insert(Tag(2)));
            // A second row with the same TagID makes Insert return false rather than throw.
            Assert.False(db.Insert(Tag(2)));
            Assert.Equal(new long[] { 1, 2 }, db.Select<IlutonTag, long>(t => t.TagID).OrderBy(t => t));

            // The action runs on each row the predicate matches, and the change is written back,
            // as the next read shows.
            Assert.True(db.Update<IlutonTag>(t => t.TagID == 2, t => t.BatteryConvert = 700));
            Assert.Equal(700, db.FirstOrDefault<IlutonTag>(t => t.TagID == 2).BatteryConvert);
            // Byte-array columns come back with the same contents.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, db.FirstOrDefault<IlutonTag>(t => t.TagID == 2).Address);

            Assert.True(db.Remove<IlutonTag>(t => t.TagID == 1));
            Assert.False(db.Any<IlutonTag>(t => t.TagID == 1));
            Assert.Single(db.ToList<IlutonTag>());
        }

        [Fact]
        public void ControllerCreatesInsertsAndQueries()
        {
            var db = new SQLiteController(file);
            Assert.True(db.Create<IlutonTag>());
            Assert.True(db.IsCreated<IlutonTag>());
            Assert.True(db.Insert(Tag(7)));
            Assert.True(db.Insert(Tag(9)));
            Assert.Equal(new long[] { 7, 9 }, db.All<IlutonTag>().Select(t => t.TagID).OrderBy(t => t));
            // Max takes a column name as a string and returns 9, the larger of the two ids.
            Assert.Equal(9, db.Max<IlutonTag>("TagID"));
            Assert.True(db.Drop<IlutonTag>());
            Assert.False(db.IsCreated<IlutonTag>());
        }

        /// <summary>
        /// A type with no key, whose table and column names come from LINQ to SQL attributes.
        /// Holder replaces the property name Name, and both columns set their DbType.
        /// </summary>
        [Table(Name = "Cards")]
        public class Card
        {
            [Column(Name = "Holder", DbType = "NVARCHAR(32)")]
            public string Name { get; set; }

            [Column(DbType = "INTEGER")]
            public long Number { get; set; }
        }

        [Fact]
        public void ControllerQueriesATableWithoutKeyByItsTableName()
        {
            var db = new SQLiteController(file);
            // Create must honour those names, because the raw INSERT below uses Cards, Holder and
            // Number.
            Assert.True(db.Create<Card>());
            db.Execute(cmd =>
            {
                cmd.CommandText = "INSERT INTO Cards (Holder, Number) VALUES (@holder, @number)";
                cmd.Parameters.AddWithValue("@holder", "first");
                cmd.Parameters.AddWithValue("@number", 9);
                cmd.ExecuteNonQuery();
            });
            // Any takes a raw SQL condition written against the column name Holder, not the
            // property name.
            Assert.True(db.Any<Card>("Holder = 'first'"));
            Assert.Equal(9, db.Max<Card>("Number"));
        }
    }

    public class WorkDiaryServiceTests
    {
        // A store whose commit fails, as a full disk or a missing required field makes it.
        private class FailingStore : IWorkDiaryRepository, IUnitOfWork
        {
            public void Commit() => throw new IOException("disk full");
            public WorkDiaryModel Add(WorkDiaryModel entity) => entity;
            public void Update(WorkDiaryModel entity) { }
            public WorkDiaryModel Delete(WorkDiaryModel entity) => throw new NotSupportedException();
            public WorkDiaryModel Delete(int id) => throw new NotSupportedException();
            public void DeleteMulti(Expression<Func<WorkDiaryModel, bool>> where) => throw new NotSupportedException();
            public WorkDiaryModel GetSingleById(int id) => throw new NotSupportedException();
            public WorkDiaryModel GetSingleByCondition(Expression<Func<WorkDiaryModel, bool>> expression, string[] includes = null) => throw new NotSupportedException();
            public IEnumerable<WorkDiaryModel> GetAll(string[] includes = null) => throw new NotSupportedException();
            public IEnumerable<WorkDiaryModel> GetMulti(Expression<Func<WorkDiaryModel, bool>> predicate, string[] includes = null) => throw new NotSupportedException();
            public IEnumerable<WorkDiaryModel> GetMultiPaging(Expression<Func<WorkDiaryModel, bool>> filter, out int total, int index = 0, int size = 50, string[] includes = null) => throw new NotSupportedException();
            public int Count(Expression<Func<WorkDiaryModel, bool>> where) => throw new NotSupportedException();
            public bool CheckContains(Expression<Func<WorkDiaryModel, bool>> predicate) => throw new NotSupportedException();
        }

        [Fact]
        public void AFailedSaveReachesTheCaller()
        {
            var store = new FailingStore();
            // The same object is passed as both the repository and the unit of work.
            var service = new WorkDiaryService(store, store);
            // Both calls reach Commit, and its IOException must come out of the service unchanged.
            Assert.Throws<IOException>(() => service.Add(new WorkDiaryModel()));
            Assert.Throws<IOException>(() => service.Update(new WorkDiaryModel()));
        }
    }
}
