namespace Com.Ixrevio.Iluton {

    using System.Text.RegularExpressions;

    /// <summary>
    /// Chứa các chuỗi điều kiện để đối chiếu dữ liệu.
    /// </summary>
    /// <remarks>
    /// Cung cấp thêm phương thức đối chiếu thông thường.
    /// </remarks>
    public class RegexContanst {
        /// <summary>
        /// All members are static, so an instance is not needed to use them.
        /// </summary>
        public RegexContanst() { }

        /// <summary>
        /// Điều kiện chuỗi đối chiếu thông tin email.
        /// </summary>
        public static readonly Regex Email = new Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,}$");

        /// <summary>
        /// Điều kiện chuỗi đối chiếu thông tin security identifier.
        /// </summary>
        public static readonly Regex SID = new Regex(@"^S-1-5-21-\d{1,}-\d{1,}-\d{1,}-\d{3,}$");
    }
}
