using System.Runtime.Serialization;
using Dorvevik.OptionsModule;
using Xunit;

namespace Dorvevik.Tests.Options
{
    /// <summary>
    /// The options' firmware check takes a device's type from the name the USB back end gives it. The view model
    /// is made without its constructor, which only reads a caption from the program's string table (the test
    /// host has none).
    /// </summary>
    public class FirmwareNameTests
    {
        [Fact]
        public void BackEndNodeNameFindsItsFirmwareFile()
        {
            var vm = (DevicesOptionsViewModel)FormatterServices.GetUninitializedObject(typeof(DevicesOptionsViewModel));
            string coolingNode = Dorvevik.Backend.Usb.Node.Types[0x38].Name;

            Assert.EndsWith("CoolingFW_1.0.s19", vm.GetFileName(coolingNode, "1.0"));
        }
    }
}
