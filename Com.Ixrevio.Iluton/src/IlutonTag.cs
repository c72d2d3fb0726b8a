/*
 * Maps one row of the IlutonTag table through LINQ to SQL column attributes, keyed by TagID alone.
 * The same Name and DbType values feed the reflective CREATE TABLE builder in SQLiteController and
 * SQLiteEnumerator, so a changed attribute changes both the query mapping and the schema. The
 * internal constructor sets up a new tag from a 5-byte address and a non-zero id.
 */
namespace Com.Ixrevio.Iluton {

    using System;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [Table(Name = "IlutonTag")]
    public class IlutonTag {

        [Column(
            Name = "TagID",
            IsPrimaryKey = true,
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long TagID { get; set; }

        /// <summary>
        /// Five bytes, matching the length the internal constructor requires.
        /// </summary>
        [Column(
            Name = "Address",
            CanBeNull = false,
            DbType = "VARBINARY(5) NOT NULL"
        )]
        public byte[] Address { get; set; }

        [Column(
            Name = "Key",
            CanBeNull = false,
            DbType = "VARBINARY(16) NOT NULL"
        )]
        public byte[] Key { get; set; }

        [Column(
            Name = "SequencePacket",
            CanBeNull = false,
            DbType = "INT NOT NULL"
        )]
        public uint SequencePacket { get; set; }

        [Column(
            Name = "ResetPacket",
            CanBeNull = false,
            DbType = "INT NOT NULL"
        )]
        public uint ResetPacket { get; set; }

        [Column(
            Name = "BatteryConvert",
            CanBeNull = false,
            DbType = "INT NOT NULL"
        )]
        public ushort BatteryConvert { get; set; }

        /// <summary>
        /// These three columns together hold the values of IlutonLicense's composite key (GroupID,
        /// LicenseID, LicenseVersion).
        /// </summary>
        [Column(
            Name = "GroupID",
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long GroupID { get; set; }

        [Column(
            Name = "LicenseID",
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long LicenseID { get; set; }

        [Column(
            Name = "LicenseVersion",
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long LicenseVersion { get; set; }

        [Column(
            Name = "StartDate",
            CanBeNull = true,
            DbType = "DATETIME"
        )]
        public DateTime StartDate { get; set; }

        [Column(
            Name = "EndDate",
            CanBeNull = true,
            DbType = "DATETIME"
        )]
        public DateTime EndDate { get; set; }

        public IlutonTag() { }

        /// <summary>
        /// Throws ArgumentException for a null address, an address of any length but 5, or an id of
        /// 0. Key is left unset here.
        /// </summary>
        internal IlutonTag(byte[] address, long id) {
            if (address == null || address.Length != 5 || id == 0) throw new ArgumentException();
            // Clones the array so later writes to the caller's array do not change the tag.
            Address = (byte[]) address.Clone();
            TagID = id;
            SequencePacket = 0;
            ResetPacket = 0;
            BatteryConvert = 0;
        }
    }
}
