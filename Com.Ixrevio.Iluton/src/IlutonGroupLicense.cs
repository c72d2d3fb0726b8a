/*
 * Maps one row of the IlutonGroupLicense table for LINQ to SQL. GroupID is the primary key, and
 * ParentGroupID holds another group's id.
 */
using System;
using System.Data.Linq.Mapping;

namespace Com.Ixrevio.Iluton
{
    [Serializable, Table(Name = "IlutonGroupLicense")]
    public class IlutonGroupLicense
    {
        [Column(Name = "GroupID", DbType = "BIGINT NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
        public Int64 GroupID { get; set; }

        [Column(Name = "ParentGroupID", DbType = "BIGINT NOT NULL", CanBeNull = false)]
        public Int64 ParentGroupID { get; set; }

        [Column(Name = "Name", DbType = "NVARCHAR(255) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }

        [Column(Name = "Email", DbType = "NVARCHAR(255) NOT NULL", CanBeNull = false)]
        public string Email { get; set; }

        /// <summary>
        /// PhoneNumber and Address are the only nullable columns, so null strings are stored as
        /// NULL here but rejected for Name and Email.
        /// </summary>
        [Column(Name = "PhoneNumber", DbType = "NVARCHAR(32)", CanBeNull = true)]
        public string PhoneNumber { get; set; }

        [Column(Name = "Address", DbType = "NVARCHAR(255)", CanBeNull = true)]
        public string Address { get; set; }

        /// <summary>
        /// An unset DateTime is year 1, which is outside the SQL Server DATETIME range, so assign
        /// this before inserting.
        /// </summary>
        [Column(Name = "CreateDate", DbType = "DATETIME NOT NULL", CanBeNull = false)]
        public DateTime CreateDate { get; set; }

        public IlutonGroupLicense() { }
    }
}
