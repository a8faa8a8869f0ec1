using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Veltano.PluManager.Language
{
    /// <summary>
    /// The one place the app asks for texts. Setting CurrentLanguage switches the UI language and
    /// raises LanguageChanged, so every bound text (TranslationData) is looked up again.
    /// </summary>
    public class TranslationManager
    {
        private static TranslationManager _translationManager;

        public event EventHandler LanguageChanged;

        public static TranslationManager Instance
        {
            get { return _translationManager ?? (_translationManager = new TranslationManager()); }
        }

        public ITranslationProvider TranslationProvider { get; set; }

        public CultureInfo CurrentLanguage
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                if (!value.Equals(Thread.CurrentThread.CurrentUICulture))
                {
                    Thread.CurrentThread.CurrentUICulture = value;
                    LanguageChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public IEnumerable<CultureInfo> Languages
        {
            get { return TranslationProvider != null ? TranslationProvider.Languages : Enumerable.Empty<CultureInfo>(); }
        }

        public object Translate(string key)
        {
            return TranslationProvider?.Translate(key);
        }
    }
}
