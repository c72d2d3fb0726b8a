namespace Com.Ixrevio.Iluton {

    using System;

    /// <summary>
    /// Thông tin về thiết bị cung cấp sử dụng
    /// </summary>
    [Serializable]
    public class IlutonTagLicense {

        /// <summary>
        /// Mã định danh của thiết bị
        /// </summary>
        public long TagID { get; set; }

        /// <summary>
        /// Địa chỉ phần cứng
        /// </summary>
        public byte[] Address { get; set; }

        /// <summary>
        /// Khóa nhận diện thiết bị
        /// </summary>
        public byte[] Key { get; set; }

        /// <summary>
        /// Tên của thiết bị
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Email đăng ký quản lý thiết bị
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Đoạn ghi chú
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Ngày bắt đầu
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Ngày kết thúc
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Số đo TIN cần cho chuyển đổi thành số đo dung lượng.
        /// </summary>
        public ushort BatteryConvert { get; set; }

        /// <summary>
        /// Bộ đếm gói tin được giải mã.
        /// </summary>
        public uint SequencePacket { get; set; }

        /// <summary>
        /// Bộ đếm số lần đã hết của bộ đếm gói tin.
        /// </summary>
        public uint ResetPacket { get; set; }

        /// <summary>
        /// May be must need for SQLite<br />
        /// Number of packet long value.
        /// </summary>
        internal long PacketID {
            get {
                // Reset count fills the high 32 bits and the sequence the low 32, e.g. Reset 2,
                // Sequence 5 gives 2 * 4294967296 + 5 = 8589934597.
                return (((long) ResetPacket) << 32) + SequencePacket;
            }
            set {
                // Keeps only the low 32 bits; for 8589934597 this gives 5.
                SequencePacket = (uint) (value & 0xFFFFFFFFL);
                // Masks the high 32 bits and shifts as unsigned so a negative value does not
                // sign-extend; 8589934597 gives 2.
                ResetPacket = (uint) ((ulong) (value & -4294967296L) >> 32);
            }
        }
    }
}
