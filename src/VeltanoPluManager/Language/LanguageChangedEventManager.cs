/*
 * Relays a TranslationManager's LanguageChanged event through WPF's weak event pattern, so a
 * listener can be collected without unsubscribing. AddListener and RemoveListener go through one
 * manager instance per type; WPF calls StartListening when a source gains its first listener and
 * StopListening when it loses its last, attaching or detaching the single handler that forwards
 * each event via DeliverEvent.
 */
using System;
using System.Windows;

namespace Veltano.PluManager.Language
{
  public class LanguageChangedEventManager : WeakEventManager
  {
    public static void AddListener(TranslationManager source, IWeakEventListener listener)
    {
      CurrentManager.ProtectedAddListener(source, listener);
    }

    public static void RemoveListener(TranslationManager source, IWeakEventListener listener)
    {
      CurrentManager.ProtectedRemoveListener(source, listener);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
      this.DeliverEvent(sender, e);
    }

    protected override void StartListening(object source)
    {
      TranslationManager? translationManager = (TranslationManager)source;
      translationManager.LanguageChanged += OnLanguageChanged;
    }

    protected override void StopListening(object source)
    {
      TranslationManager? translationManager = (TranslationManager)source;
      translationManager.LanguageChanged -= OnLanguageChanged;
    }

    private static LanguageChangedEventManager? CurrentManager
    {
      get
      {
        Type managerType = typeof(LanguageChangedEventManager);
        // Created on first use and stored with SetCurrentManager, so later calls reuse the same
        // instance.
        var manager = (LanguageChangedEventManager?)GetCurrentManager(managerType);
        if (manager == null)
        {
          manager = new LanguageChangedEventManager();
          SetCurrentManager(managerType, manager);
        }
        return manager;
      }
    }
  }
}
