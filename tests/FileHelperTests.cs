/*
 * Checks FileHelper's smaller helpers and the Promotion class on temp files and fixed inputs.
 * BannersJson is shared with DownloadTests, which publishes it to the test CDN, and TempFile
 * writes a string to a fresh temp file and returns its path.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using DeploymentCommon;
using Xunit;

namespace Tests
{
    public class FileHelperTests
    {
        public const string BannersJson = "[{\"image_url\": \"http://cdn.example/a.png\", \"link_url\": \"http://example/a\", \"title\": \"Big Event\", \"body\": \"Join now\"}]";

        public static string TempFile(string contents)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, contents);
            return path;
        }

        [Fact]
        public void DecodedBannersBecomePromotions()
        {
            // JSON.JsonDecode gives an ArrayList of Hashtables, and each becomes a Promotion; the
            // test expects the title in upper case, "Big Event" becoming "BIG EVENT".
            var promotions = ((ArrayList)JSON.JsonDecode(BannersJson)).Cast<Hashtable>().Select(entry => new Promotion(entry)).ToList();

            Assert.Single(promotions);
            Assert.Equal("http://cdn.example/a.png", promotions[0].ImageUrl);
            Assert.Equal("http://example/a", promotions[0].LinkUrl);
            Assert.Equal("BIG EVENT", promotions[0].Title);
            Assert.Equal("Join now", promotions[0].Body);
        }

        [Fact]
        public void PromotionReportsTheFirstMissingKey()
        {
            var entry = (Hashtable)JSON.JsonDecode("{\"image_url\": \"a.png\", \"title\": \"t\"}");

            // The entry lacks both link_url and body, and the message must name link_url, the
            // first missing key in the order Promotion checks them.
            Assert.Equal("Missing link_url parameter", Assert.Throws<Exception>(() => new Promotion(entry)).Message);
        }

        [Fact]
        public void GetMd5HashHashesTheFileAndRefusesAMissingOne()
        {
            // The expected value is the MD5 of "abc" written as 32 lowercase hex digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileHelper.GetMd5Hash(TempFile("abc")));

            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.Contains("doesn't exist", Assert.Throws<Exception>(() => FileHelper.GetMd5Hash(missing)).Message);
        }

        [Fact]
        public void FileStringContentsEqualTrimsOnlyWhenAsked()
        {
            // first is "same" plus a newline and second is "same" after two spaces, so only
            // trimming makes them equal; "other" differs even when trimmed.
            string first = TempFile("same\n"), second = TempFile("  same");

            Assert.False(FileHelper.FileStringContentsEqual(first, second, false));
            Assert.True(FileHelper.FileStringContentsEqual(first, second, true));
            Assert.False(FileHelper.FileStringContentsEqual(first, TempFile("other"), true));
        }

        [Fact]
        public void IsSameOrSubfolderWalksUpTheChildsParents()
        {
            string parent = Path.Combine(Path.GetTempPath(), "parent");

            // The same path in upper case must count as the same folder, so the comparison ignores
            // case; a trailing separator on the parent is accepted too.
            Assert.True(FileHelper.IsSameOrSubfolder(parent, parent.ToUpperInvariant()));
            Assert.True(FileHelper.IsSameOrSubfolder(parent, Path.Combine(parent, "a", "b")));
            Assert.True(FileHelper.IsSameOrSubfolder(parent + Path.DirectorySeparatorChar, Path.Combine(parent, "a")));
        }

        [Fact]
        public void SaveExecutableWritesTheBytesToAnExe()
        {
            string path = FileHelper.SaveExecutable(new byte[] { 1, 2, 3 });

            Assert.Equal(".exe", Path.GetExtension(path));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void GenerateBuildSpecificFileNameJoinsProductBuildAndPatch()
        {
            BuildInformation.ProductIdentifier = "game";
            var build = new BuildInformation { BuildIdentifier = "1234", PatchLevel = 5 };

            // The slash and the space in the name become underscores. Product identifier, build
            // identifier and patch level follow, joined by underscores, with the extension last.
            // ProductIdentifier is static, so the value set here stays for the rest of the run.
            Assert.Equal("my_game_patch_game_1234_5.7z", FileHelper.GenerateBuildSpecificFileName("my game/patch", ".7z", build));
        }
    }
}
