/*
 * Maps one row of the Employee table for LINQ to SQL. Every column is declared NOT NULL, and ID is
 * the primary key.
 */
using System;
using System.Data.Linq.Mapping;

namespace Com.Ixrevio.Iluton
{
    [Serializable, Table(Name = "Employee")]
    public class Employee
    {
        [Column(Name = "ID", DbType = "BIGINT NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
        public Int64 ID { get; set; }

        [Column(Name = "Name", DbType = "NVARCHAR(255) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }

        [Column(Name = "Email", DbType = "NVARCHAR(255) NOT NULL", CanBeNull = false)]
        public string Email { get; set; }

        [Column(Name = "Note", DbType = "NVARCHAR(255) NOT NULL", CanBeNull = false)]
        public string Note { get; set; }

        /// <summary>
        /// Stored as a signed BIGINT, so the value must fit in the Int64 range.
        /// </summary>
        [Column(Name = "IlutonTag", DbType = "BIGINT NOT NULL", CanBeNull = false)]
        public Int64 IlutonTag { get; set; }

        [Column(Name = "IsSent", DbType = "BIT NOT NULL", CanBeNull = false)]
        public bool IsSent { get; set; }

        /// <summary>
        /// The parameterless constructor lets LINQ to SQL create an instance and then fill its
        /// properties from a row.
        /// </summary>
        public Employee() { }
    }
}
