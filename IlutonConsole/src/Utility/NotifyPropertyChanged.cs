using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Com.Ixrevio.Iluton.IlutonConsole.Utility
{
    /// <summary>
    /// Base of the console's view models: change notification, and the texts of the
    /// [MultiLanguage("en:…", "jp:…")] properties in the language of the settings.
    /// </summary>
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public NotifyPropertyChanged(Application application)
        {
            CurrentApplication = application;
        }

        public Application CurrentApplication { get; }

        /// <summary>
        /// "en" or "jp".
        /// </summary>
        protected virtual string AppSettingLanguage
        {
            get => Properties.Settings.Default.Language;
            set => Properties.Settings.Default.Language = value;
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets each [MultiLanguage] string property of target to its text for AppSettingLanguage; a
        /// language without a text gets the first one.
        /// </summary>
        public void UpdateLanguage(object target)
        {
            string prefix = AppSettingLanguage + ":";
            foreach (var property in target.GetType().GetProperties())
            {
                var attribute = property.GetCustomAttributes(typeof(MultiLanguageAttribute), true).FirstOrDefault() as MultiLanguageAttribute;
                if (attribute?.Resource == null || attribute.Resource.Length == 0) continue;
                string text = attribute.Resource.FirstOrDefault(r => r.StartsWith(prefix)) ?? attribute.Resource[0];
                property.SetValue(target, text.Substring(text.IndexOf(':') + 1));
                if (attribute.IsNotifyChanged) OnPropertyChanged(property.Name);
            }
        }
    }
}
