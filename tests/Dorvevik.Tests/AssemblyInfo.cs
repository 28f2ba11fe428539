using Xunit;

// The back end keeps process-wide state (MessageHandler.IsConnected, TempMap, Config): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvevik.Tests
{
    /// <summary>
    /// WPF does not run here: PresentationFramework and PresentationCore resolve to this assembly, whose stand-ins (in
    /// the boot-loader and shared-UI test files) give the WPF types that the code under test names.
    /// </summary>
    static class WpfStandIns
    {
        static WpfStandIns()
        {
            System.AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.StartsWith("PresentationFramework,") || e.Name.StartsWith("PresentationCore,") ? typeof(WpfStandIns).Assembly : null;
        }

        /// <summary>Registers the resolution, once, before a test class first names a WPF type.</summary>
        internal static void Use() { }
    }
}
