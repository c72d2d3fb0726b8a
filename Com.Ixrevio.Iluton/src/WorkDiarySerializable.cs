/*
 * Maps one work-diary row through LINQ to SQL attributes. The key is composite: ID, UserAccount
 * and Date together, so one ID may appear on several rows that differ in account or date. When
 * Create builds this table, the three columns end up in a single PRIMARY KEY clause. Times are
 * held as doubles in REAL columns.
 */
namespace Com.Ixrevio.Iluton {

    using System;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [Serializable]
    [Table(Name = "WorkDiarySerializable")]
    public class WorkDiarySerializable {

        [Column(
            Name = "ID",
            IsPrimaryKey = true,
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long ID { get; set; }

        [Column(
            Name = "UserAccount",
            IsPrimaryKey = true,
            CanBeNull = false,
            DbType = "VARCHAR(255) NOT NULL"
        )]
        public string UserAccount { get; set; }

        /// <summary>
        /// DATE column type. Rows for the same ID and account on different days are distinct keys.
        /// </summary>
        [Column(
            Name = "Date",
            IsPrimaryKey = true,
            CanBeNull = false,
            DbType = "DATE NOT NULL"
        )]
        public DateTime Date { get; set; }

        [Column(
            Name = "Email",
            CanBeNull = false,
            DbType = "VARCHAR(254) NOT NULL"
        )]
        public string Email { get; set; }

        [Column(
            Name = "Name",
            CanBeNull = false,
            DbType = "VARCHAR(254) NOT NULL"
        )]
        public string Name { get; set; }

        [Column(
            Name = "Note",
            CanBeNull = true,
            DbType = "VARCHAR(254)"
        )]
        public string Note { get; set; }

        [Column(
            Name = "Data",
            CanBeNull = true,
            DbType = "VARBINARY(21600) NOT NULL"
        )]
        public byte[] Data { get; set; }

        [Column(
            Name = "LockTime",
            CanBeNull = false,
            DbType = "REAL NOT NULL"
        )]
        public double LockTime { get; set; }

        [Column(
            Name = "UnLockTime",
            CanBeNull = false,
            DbType = "REAL NOT NULL"
        )]
        public double UnLockTime { get; set; }

        [Column(
            Name = "WorkingTime",
            CanBeNull = false,
            DbType = "REAL NOT NULL"
        )]
        public double WorkingTime { get; set; }

        /// <summary>
        /// The column name differs from the property name. SQL and the CREATE TABLE builder use
        /// "NotWorkingTime", while C# code uses NotWorkTime.
        /// </summary>
        [Column(
            Name = "NotWorkingTime",
            CanBeNull = false,
            DbType = "REAL NOT NULL"
        )]
        public double NotWorkTime { get; set; }
    }
}
