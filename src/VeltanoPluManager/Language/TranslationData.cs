using System;
using System.ComponentModel;
using System.Windows;

namespace Veltano.PluManager.Language
{
    /// <summary>
    /// The text of one key, which TranslateExtension binds to. It listens weakly for language
    /// changes and then tells the binding that Value has changed.
    /// </summary>
    public class TranslationData : IWeakEventListener, INotifyPropertyChanged
    {
        private readonly string _key;

        public TranslationData(string key)
        {
            _key = key;
            LanguageChangedEventManager.AddListener(TranslationManager.Instance, this);
        }

        public object Value
        {
            get { return TranslationManager.Instance.Translate(_key); }
        }

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType != typeof(LanguageChangedEventManager))
                return false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
