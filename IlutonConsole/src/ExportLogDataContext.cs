using System.Windows;
using Com.Ixrevio.Iluton.IlutonConsole.Utility;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// Texts of the two export windows and of the working time export's messages.
    /// </summary>
    public class ExportLogDataContext : NotifyPropertyChanged
    {
        /// <summary>
        /// Each entry is a language code, a colon and the text, one entry per language.
        /// </summary>
        [MultiLanguage(Resource = new string[] { "en:Export System Log", "jp:システムログ出力" })]
        public string ExportSystemLogTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Zip file", "jp:Zipファイル" })]
        public string ZipFileTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Description", "jp:説明" })]
        public string DescriptionTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Export", "jp:出力" })]
        public string ExportTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Browse", "jp:参照" })]
        public string BrowseTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Export Working Time Log", "jp:PC稼働ログ出力" })]
        public string ExportWorkingTimeLogTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:From", "jp:開始日" })]
        public string FromTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:To", "jp:終了日" })]
        public string ToTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Please choose folder to save", "jp:保存先フォルダを選択してください" })]
        public string Message_PleaseChooseFolderToSave { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Folder is not existed", "jp:フォルダが存在しません" })]
        public string Message_FolderIsNotExist { get; set; }

        [MultiLanguage(Resource = new string[] { "en:The start date is after the end date", "jp:開始日が終了日より後です" })]
        public string Message_DateSelectInvalid { get; set; }

        /// <summary>
        /// [{date}] is replaced with the days that have no log.
        /// </summary>
        [MultiLanguage(Resource = new string[] { "en:No working time log on [{date}]", "jp:[{date}] のPC稼働ログはありません" })]
        public string ExportLWorkDiaryEmpty { get; set; }

        /// <summary>
        /// [{date}] is replaced with the exported days.
        /// </summary>
        [MultiLanguage(Resource = new string[] { "en:Working time log of [{date}] is exported", "jp:[{date}] のPC稼働ログを出力しました" })]
        public string ExportLWorkDiaryDateComplete { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Export completed", "jp:出力が完了しました" })]
        public string ExportWDCompleteTitle { get; set; }

        /// <summary>
        /// UpdateLanguage runs in the constructor, so the texts are filled before a window copies
        /// them into its captions.
        /// </summary>
        public ExportLogDataContext() : base(Application.Current)
        {
            UpdateLanguage(this);
        }

        /// <summary>
        /// The windows copy these texts into their labels once, so an open window keeps its old
        /// captions after this call.
        /// </summary>
        public void ChangeLanguage()
        {
            UpdateLanguage(this);
        }
    }
}
