/*
 * Makes a WPF hyperlink open its NavigateUri with the system's default handler, such as the
 * browser. The handler is attached in the constructor.
 */
using System;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace Dorvevik.OptionsModule
{
    public sealed class ExternalHyperlink : Hyperlink
    {
        public ExternalHyperlink()
        {
            this.RequestNavigate += NavigateByDefaultProcess;
        }

        private void NavigateByDefaultProcess(object sender, RequestNavigateEventArgs e)
        {
            Uri uri = this.NavigateUri;
            if (uri != null)
            {
                // A null URI does nothing; a relative one throws instead of being started.
                if (!uri.IsAbsoluteUri)
                {
                    throw new InvalidOperationException("An absolute URI is required.");
                }

                /*Open url on default browser*/
                Process.Start(uri.ToString());
            }
        }
    }
}
