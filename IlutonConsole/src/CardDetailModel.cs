using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using Com.Ixrevio.Iluton.IlutonConsole.Utility;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// View model of CardDetail: the Windows user a card logs in, its password, login by card on or
    /// off, and deleting the mapping.
    /// </summary>
    public class CardDetailModel : NotifyPropertyChanged
    {
        [MultiLanguage(Resource = new string[] { "en:Card detail", "jp:カード詳細" })]
        public string TitleString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Windows user", "jp:Windowsユーザー" })]
        public string WindowsUserString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Password", "jp:パスワード" })]
        public string PasswordString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Login by card", "jp:カードでログイン" })]
        public string EnableString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Delete", "jp:削除" })]
        public string DeleteString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Cancel", "jp:キャンセル" })]
        public string CancelString { get; set; }

        /// <summary>
        /// The users that can be chosen: those of listSID when given (a new card), else the card's own user.
        /// </summary>
        public List<WindowUser> WindowsUsers { get; }

        public WindowUser SelectedWindowsUser { get; set; }

        public bool IsEnable { get; set; }

        public bool IsDelete { get; set; }

        public string Password { get; set; }

        internal CardDetailModel(IlutonUser ilutonUser, bool isEnable, List<IlutonTagLicense> listTag, List<string> listSID, SecurityIdentifier securityIdentifier)
            : base(Application.Current)
        {
            UpdateLanguage(this);
            IsEnable = isEnable;
            Password = "";
            WindowsUsers = (listSID ?? new List<string> { ilutonUser.SID }).Select(sid => new WindowUser { SID = sid }).ToList();
            SelectedWindowsUser = WindowsUsers.FirstOrDefault(u => u.SID == securityIdentifier?.Value) ?? WindowsUsers.FirstOrDefault();
        }
    }
}
