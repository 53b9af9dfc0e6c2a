/*
 * Checks that the desktop program's assembly embeds every image resource its dialogs load, and
 * that each public string resource has a non-empty value.
 */
using System.Linq;
using System.Reflection;
using Localization.Properties;
using Xunit;

namespace Tests
{
    public class DesktopInterfaceTests
    {
        [Fact]
        public void EverythingTheDialogsLoad_IsEmbedded()
        {
            var dialogs = Assembly.Load("DesktopInterface");
            foreach (var name in new[] { "DesktopInterface.Resources.TorleTec.ico", "DesktopInterface.Resources.TorleTec_Symbol.png",
                         "DesktopInterface.Resources.TorleTec_SafeQ_RGB.png" })
                Assert.NotNull(dialogs.GetManifestResourceStream(name));

            var strings = typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)).ToList();
            // The count fixes the number of string resources, so adding or removing one means
            // updating it.
            Assert.Equal(21, strings.Count);
            Assert.All(strings, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
            // The format arguments are the printer's vendor and host, in that order.
            Assert.Contains("Xerox printer at host1", string.Format(Resources.OfflinePrinterSelectionDialog_Message, "Xerox", "host1"));
        }
    }
}
