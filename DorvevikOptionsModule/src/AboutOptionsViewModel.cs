/*
 * Loads localized label text for an about view from a resource set in the entry assembly, using
 * the culture that SelectedCulture.ReadReg returns, and exposes each string as a property for
 * binding. All values are set once in the constructor; the auto-property setters raise no change
 * notification, so later assignments do not update a bound view on their own.
 */
using System.Text;

namespace Dorvevik.OptionsModule
{
    using Telerik.Windows.Controls;
    using System.Resources;
    using System.Reflection;
    using Dorvevik.Shared.UI;

    public class AboutOptionsViewModel : ViewModelBase
    {
        public AboutOptionsViewModel()
        {
            // The base name is resolved against the entry assembly, so lookups depend on which
            // executable hosts this module.
            ResourceManager rm = new ResourceManager("Dorvevik.Resources.Option.Option", Assembly.GetEntryAssembly());
            System.Globalization.CultureInfo cult = SelectedCulture.ReadReg();


            // GetString returns null when a key is absent from this culture and all its fallbacks.
            this.strFeedback = rm.GetString("strFeedback", cult);
            this.strSupport = rm.GetString("strSupport", cult);
            this.strFacebook = rm.GetString("strFacebook", cult);
            this.strCorsairCorporation = rm.GetString("strCorsairCorporation", cult);
            this.strCorsairProducts = rm.GetString("strCorsairProducts", cult);
            this.strContactUsAt = "";
            this.strCompleteControl = rm.GetString("strCompleteControl", cult);
            // The localized version text gets a fixed, untranslated prefix.
            this.strVersion = "Contoso LINK " + rm.GetString("strVersion", cult);
            this.strHelp = rm.GetString("strHelp", cult);
        }

        public string strHelp { get; set; }

        public string strVersion { get; set; }

        public string strCompleteControl { get; set; }

        public string strFeedback { get; set; }

        public string strSupport { get; set; }

        public string strFacebook { get; set; }

        public string strCorsairCorporation { get; set; }

        public string strCorsairProducts { get; set; }

        public string strContactUsAt { get; set; }
         
    }
    
}
