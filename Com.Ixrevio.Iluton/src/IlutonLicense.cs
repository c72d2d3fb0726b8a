namespace Com.Ixrevio.Iluton {

    using System;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    /// <summary>
    /// Thông tin về License cung cấp sử dụng
    /// </summary>
    [Serializable]
    [Table(Name = "IlutonLicense")]
    public class IlutonLicense {

        /// <summary>
        /// Mã định danh Group
        /// </summary>
        [Column(
            Name = "GroupID",
            IsPrimaryKey = true,
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long GroupID { get; set; }

        /// <summary>
        /// Mã định danh License
        /// </summary>
        [Column(
            Name = "LicenseID",
            IsPrimaryKey = true,
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long LicenseID { get; set; }

        /// <summary>
        /// Phiên bẩn của License
        /// </summary>
        [Column(
            Name = "LicenseVersion",
            IsPrimaryKey = true,
            CanBeNull = false,
            DbType = "BIGINT NOT NULL"
        )]
        public long LicenseVersion { get; set; }

        /// <summary>
        /// Tên của License
        /// </summary>
        [Column(
            Name = "Name",
            CanBeNull = false,
            DbType = "NVARCHAR(255) NOT NULL"
        )]
        public string Name { get; set; }

        /// <summary>
        /// Ngày tạo lập
        /// </summary>
        [Column(
            Name = "CreateDate",
            CanBeNull = false,
            DbType = "DATETIME NOT NULL"
        )]
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// Ngày bắt đầu sử dụng
        /// </summary>
        [Column(
            Name = "StartDate",
            CanBeNull = false,
            DbType = "DATETIME NOT NULL"
        )]
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Ngày kết thúc sử dụng
        /// </summary>
        [Column(
            Name = "EndDate",
            CanBeNull = false,
            DbType = "DATETIME NOT NULL"
        )]
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Số lượng thiết bị gửi
        /// </summary>
        [Column(
            Name = "CardQuantity",
            CanBeNull = false,
            DbType = "INT NOT NULL"
        )]
        public int CardQuantity { get; set; }

        /// <summary>
        /// Số lượng thiết bị nhận
        /// </summary>
        [Column(
            Name = "ReceiverQuantity",
            CanBeNull = false,
            DbType = "INT NOT NULL"
        )]
        public int ReceiverQuantity { get; set; }

        /// <summary>
        /// Thuộc tính đại diện cho đối tượng định danh
        /// </summary>
        internal IlutonGroupLicense Group { get; set; }
    }
}
