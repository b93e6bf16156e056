using BravoLin.Properties;
using System.Collections.Generic;

namespace RenlaRio.ViewModels
{
    /// <summary>
    /// DataContext of the settings page.
    /// </summary>
    public class ComboBoxesViewModel
    {
        /// <summary>
        /// The language names in Globals.SuporteCultures order, so an item's index is its
        /// culture's index.
        /// </summary>
        public List<string> Languages { get; } = new List<string>
        {
            LangResources.lang_en,
            LangResources.lang_es,
            LangResources.lang_it,
            LangResources.lang_fr
        };
    }
}
