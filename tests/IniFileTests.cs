/*
 * Writes settings through IniFile to a fresh .ini in the temp folder for each test and reads them
 * back. The tests cover case-insensitive lookups, section and key lists in write order, deleting
 * one section's keys, 40 long names in one list, and fallbacks for missing or unrecognised values.
 */
using System.IO;
using DeploymentCommon;
using Xunit;

namespace Tests
{
    public class IniFileTests
    {
        [Fact]
        public void SettingsWrittenAreReadBack()
        {
            var ini = new IniFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini"));

            Assert.True(ini.SetString("Launcher", "Language", "en"));
            Assert.True(ini.SetString("Launcher", "AutoUpdate", "1"));
            Assert.True(ini.SetString("Video", "Width", "1920"));

            Assert.Equal("en", ini.GetString("launcher", "language"));
            Assert.True(ini.GetBool("Launcher", "AutoUpdate"));
            Assert.Equal(new[] { "Launcher", "Video" }, ini.GetSections());
            Assert.Equal(new[] { "Language", "AutoUpdate" }, ini.GetSectionKeys("Launcher"));
            Assert.True(ini.KeyExists("Video", "width"));

            ini.DeleteSectionKeys("Launcher");
            Assert.Empty(ini.GetSectionKeys("Launcher"));
            Assert.Equal("1920", ini.GetString("Video", "Width"));
        }

        [Fact]
        public void LongListsOfNamesAreReadWhole()
        {
            var ini = new IniFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini"));
            // When i is 0 both calls write the same section and key, so there are 40 sections and
            // "Section number 0" ends with 40 keys, not 41.
            for (int i = 0; i < 40; i++)
            {
                ini.SetString("Section number " + i, "Key number " + i, "1");
                ini.SetString("Section number 0", "Key number " + i, "1");
            }

            Assert.Equal(40, ini.GetSections().Length);
            Assert.Equal(40, ini.GetSectionKeys("Section number 0").Length);
        }

        [Fact]
        public void MissingOrUnrecognisedValuesFallBack()
        {
            var ini = new IniFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini"));
            ini.SetString("Launcher", "AutoUpdate", "yes");

            Assert.Null(ini.GetString("Launcher", "Missing"));
            Assert.Null(ini.GetString("Missing", "AutoUpdate"));
            Assert.True(ini.GetBool("Launcher", "Missing", true));
            // "yes" is not taken as true, so GetBool gives false; for a missing key it gives the
            // default passed in, here true.
            Assert.False(ini.GetBool("Launcher", "AutoUpdate"));
            Assert.False(ini.KeyExists("Launcher", "Missing"));
        }
    }
}
