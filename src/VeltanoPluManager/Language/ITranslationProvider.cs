using System.Collections.Generic;
using System.Globalization;

namespace Veltano.PluManager.Language
{
    /// <summary>
    /// A source of translated texts: the text for a key in the current UI language, and the
    /// languages it offers.
    /// </summary>
    public interface ITranslationProvider
    {
        object Translate(string key);

        IEnumerable<CultureInfo> Languages { get; }
    }
}
