/*
 * Keeps the current UI language, loads it from and saves it to the user settings, copies it into
 * the static LocalizationResources.CurrentUiLanguage, and looks up text by key in that language.
 * Lookups use the default "ja" until InitializeAsync or SetLanguageAsync runs.
 */
using System;

namespace AccountingSaaS.UI.Services
{
    public class LocalizationService
    {
        private readonly UserSettingsService _userSettings;

        private string _currentLanguage = "ja";
        public string CurrentLanguage => _currentLanguage;

        public event Action? OnLanguageChanged;

        public LocalizationService(UserSettingsService userSettings)
        {
            _userSettings = userSettings;
        }

        public async System.Threading.Tasks.Task InitializeAsync()
        {
            await _userSettings.LoadSettingsAsync();
            _currentLanguage = LocalizationResources.NormalizeLanguage(_userSettings.Settings.Language);
            LocalizationResources.CurrentUiLanguage = _currentLanguage;
        }

        /// <summary>
        /// Memory and the static value are updated before saving, and the event fires last, so
        /// subscribers re-render with the new language already in place. If saving throws, the
        /// event is not raised but the language has already changed.
        /// </summary>
        public async System.Threading.Tasks.Task SetLanguageAsync(string language)
        {
            _currentLanguage = LocalizationResources.NormalizeLanguage(language);
            LocalizationResources.CurrentUiLanguage = _currentLanguage;
            _userSettings.Settings.Language = _currentLanguage;
            await _userSettings.SaveSettingsAsync();
            OnLanguageChanged?.Invoke();
        }

        public string T(string key)
        {
            return LocalizationResources.Resolve(key, _currentLanguage);
        }

        /// <summary>
        /// Without arguments the text is returned unformatted, so braces are not parsed; for
        /// example, "{0} items" with 3 gives "3 items".
        /// </summary>
        public string T(string key, params object[] args)
        {
            var format = T(key);
            return args.Length > 0 ? string.Format(format, args) : format;
        }
    }
}
