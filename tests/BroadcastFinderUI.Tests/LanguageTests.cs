/*
 * Checks which language the browser's texts come from. Preferences are read from a DetStudio
 * folder under XDG_DATA_HOME, which is pointed at a fresh temporary directory. Each case compares
 * the button2 caption and the internal Msg_no_net string, and finally restores the variable and
 * removes the directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BroadcastFinderUI.Tests
{
    public class LanguageTests
    {
        private static string NoNetMessage()
        {
            // Reads the internal Strings.Msg_no_net property by reflection. As the assertions
            // show, its text changes with the language chosen when a dialog is built.
            Type strings = typeof(EthernetStationBrowseDialog).Assembly.GetType("BroadcastFinderUI.Strings");
            return (string)strings.GetProperty("Msg_no_net", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>The test configuration says Localized=cs; IdePreferences.xml comes before it.</summary>
        [Fact]
        public void Language_IdePreferencesBeforeLocalizedSetting()
        {
            string home = Path.Combine(Path.GetTempPath(), "asimp-lang-" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                // With no preferences file, the Czech texts apply.
                using (EthernetStationBrowseDialog dialog = new EthernetStationBrowseDialog(false))
                    Assert.Equal("Obnovit", Ui.Field<Button>(dialog, "button2").Text);
                Assert.Equal("Není dostupná žádná síť.", NoNetMessage());

                Directory.CreateDirectory(Path.Combine(home, "DetStudio"));
                // An IdeLanguage of de yields the English texts instead of the Czech ones.
                File.WriteAllText(Path.Combine(home, "DetStudio", "IdePreferences.xml"), "<IdePreferences><IdeLanguage>de</IdeLanguage></IdePreferences>");
                using (EthernetStationBrowseDialog dialog = new EthernetStationBrowseDialog(false))
                    Assert.Equal("Refresh", Ui.Field<Button>(dialog, "button2").Text);
                Assert.Equal("No network is available.", NoNetMessage());

                // no IdeLanguage, and the UI culture is the invariant one (Mono under LANG=C): English
                File.WriteAllText(Path.Combine(home, "DetStudio", "IdePreferences.xml"), "<IdePreferences/>");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                // A full search also runs under the invariant culture and still lists the three
                // stations.
                using (EthernetStationBrowseDialog dialog = Ui.ShowSearched())
                {
                    Assert.Equal("Refresh", Ui.Field<Button>(dialog, "button2").Text);
                    Assert.Equal(3, Ui.Field<ListView>(dialog, "listView1").Items.Count);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                // The folder is deleted only if it exists, since the steps before it was created
                // may have failed.
                if (Directory.Exists(home))
                    Directory.Delete(home, true);
            }
        }
    }
}
