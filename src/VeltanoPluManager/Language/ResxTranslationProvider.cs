/*
 * Supplies translations by key from a .resx ResourceManager built from a base name and assembly,
 * looked up in the current UI culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Veltano.PluManager.Language
{
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(string baseName, Assembly assembly)
        {
            _resourceManager = new ResourceManager(baseName, assembly);
        }

        public object Translate(string key)
        {
            // GetString returns null for a missing key, so callers get null rather than an
            // exception.
            return _resourceManager.GetString(key);
        }

        public IEnumerable<CultureInfo> Languages
        {
            get
            {
                // The language list is fixed to German and English, not read from the resources.
                yield return new CultureInfo("de");
                yield return new CultureInfo("en");
            }
        }
    }
}
