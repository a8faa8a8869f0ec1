/*
 * Holds code-and-name pairs in an observable collection, which raises change notifications when
 * items are added, removed or replaced.
 */
using System.Collections.ObjectModel;


namespace Veltano.PluManager
{
    public class USitem
    {
        public USitem() { }
        /// <summary>
        /// Copies both strings, so later assigning either property on one item leaves the other
        /// unchanged.
        /// </summary>
        public USitem(USitem item) { USname = item.USname; UScode = item.UScode; }
        public string UScode { get; set; }
        public string USname { get; set; }
    }

    public class USitems : ObservableCollection<USitem>
    {
        public USitems() { }
    }
}
