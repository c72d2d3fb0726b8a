using System;
using System.Data.Linq.Mapping;

namespace Com.Ixrevio.Iluton
{
    [Table(Name = "IlutonTag")]
    public class IlutonTag
    {
        public IlutonTag() { }

        internal IlutonTag(byte[] address, long id)
        {
            if (address == null || address.Length != 5 || id == 0) throw new System.ArgumentException();
            Address = (byte[])address.Clone();
            TagID = id;
            SequencePacket = 0;
            ResetPacket = 0;
            BatteryConvert = 0;
        }

        [Column(Name = "TagID", IsPrimaryKey = true, CanBeNull = false, DbType = "BIGINT NOT NULL")]
        public long TagID { get; set; }

        [Column(Name = "Address", CanBeNull = false, DbType = "VARBINARY(5) NOT NULL")]
        public byte[] Address { get; set; }

        [Column(Name = "Key", CanBeNull = false, DbType = "VARBINARY(16) NOT NULL")]
        public byte[] Key { get; set; }

        [Column(Name = "SequencePacket", CanBeNull = false, DbType = "INT NOT NULL")]
        public uint SequencePacket { get; set; }

        [Column(Name = "ResetPacket", CanBeNull = false, DbType = "INT NOT NULL")]
        public uint ResetPacket { get; set; }

        [Column(Name = "BatteryConvert", CanBeNull = false, DbType = "INT NOT NULL")]
        public UInt16 BatteryConvert { get; set; }
        
        [Column(Name = "GroupID", CanBeNull = false, DbType = "BIGINT NOT NULL")]
        public long GroupID { get; set; }

        [Column(Name = "LicenseID", CanBeNull = false, DbType = "BIGINT NOT NULL")]
        public long LicenseID { get; set; }

        [Column(Name = "LicenseVersion", CanBeNull = false, DbType = "BIGINT NOT NULL")]
        public long LicenseVersion { get; set; }

        [Column(Name = "StartDate", CanBeNull = true, DbType = "DATETIME")]
        public DateTime StartDate { get; set; }

        [Column(Name = "EndDate", CanBeNull = true, DbType = "DATETIME")]
        public DateTime EndDate { get; set; }
    }
}
