/*
 * Turns a resource key in XAML into a binding on the Value property of a new TranslationData for
 * that key, rather than a one-time string lookup.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Veltano.PluManager.Language
{
  public class TranslateExtension : MarkupExtension
  {
    private string _key;

    public TranslateExtension(string key)
    {
      _key = key;
    }

    /// <summary>
    /// Maps Key to the constructor argument so XAML writers can reproduce the key.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key
    {
      get { return _key; }
      set { _key = value; }
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      var binding = new Binding("Value")
      {
        Source = new TranslationData(_key)
      };
      return binding.ProvideValue(serviceProvider);
    }
  }
}
