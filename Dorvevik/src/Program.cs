using System;
using System.Linq;
using Microsoft.VisualBasic.ApplicationServices;

namespace Dorvevik
{
    class WindowsFormsApp : WindowsFormsApplicationBase
    {
        App _wpfApp;

        public WindowsFormsApp()
            : base()
        {
            this.IsSingleInstance = true;
        }

        protected override bool OnStartup(StartupEventArgs e)
        {
            _wpfApp = new App();
            _wpfApp.Run();
            return (false);
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e)
        {
            // Get the command line values
            if (e.CommandLine.Count > 0)
            {
                _wpfApp.ProcessArguments(e.CommandLine.ToArray());
            }
        }
    }

    public class Program
    {      
        

        // This is the startup point to the application that replaces the
        // WPF project's App.xaml and normally auto-generated startup object.
        [STAThread()]
        public static void Main(string[] args)
        {
            WindowsFormsApp app = new WindowsFormsApp();
            app.Run(args);
        }
    }
}
