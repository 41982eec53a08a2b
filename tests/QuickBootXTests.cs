/*
 * Tests QuickBootX end to end in a fresh temporary folder, calling UpdateConfig, UpdateImage,
 * CreatePackage or Reset and then searching the bytes of the written package for the expected
 * text, ids and images. Failing calls are checked both by their false result and by how many
 * windows the timer had to close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace QuickBootX.Tests
{
    // One class: the tests change the current directory, so they must not run in parallel.
    public class QuickBootXTests : IDisposable
    {
        // Closes every MessageBox that a test's call shows, so none blocks; Closed counts them.
        System.Windows.Forms.Timer Closer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Forms closed by the timer so far; each test compares it with the number of messages its
        /// failing calls should show.
        /// </summary>
        int Closed = 0;
        string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string Drive;

        public QuickBootXTests()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Include"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Include", "default.xex"), Path.Combine(Dir, "Include", "default.xex"));
            // The tests read config.ini back from Dir/Include after UpdateConfig, so QuickBootX's
            // Include paths resolve against this current directory.
            Directory.SetCurrentDirectory(Dir);
            Drive = Dir + "/drive/";
            Closer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) { f.Close(); Closed++; } };
            Closer.Start();
        }

        public void Dispose() { Closer.Dispose(); }

        /// <summary>
        /// Mirrors where CreatePackage puts a package: the all-zero folder, title C0DE9999, then
        /// the content type in hex, matching GamesOnDemand 0x7000 or GameDemo 0x80000 in
        /// PackageType.
        /// </summary>
        string Folder(bool Demo) { return Drive + "Content/0000000000000000/C0DE9999/" + (Demo ? "00080000" : "00007000"); }

        byte[] Package(string Name, bool Demo = false) { return File.ReadAllBytes(Path.Combine(Folder(Demo), Name)); }

        static int Count(byte[] Data, byte[] Part)
        {
            // Counts every start offset where Part matches, overlaps included, so [1,1] in [1,1,1]
            // gives 2; Part must be no longer than Data, or Range gets a negative count and
            // throws.
            return Enumerable.Range(0, Data.Length - Part.Length + 1).Count(i => Data.Skip(i).Take(Part.Length).SequenceEqual(Part));
        }

        static bool Holds(byte[] Data, byte[] Part) { return Count(Data, Part) > 0; }
        static bool Holds(byte[] Data, string Text) { return Holds(Data, Encoding.UTF8.GetBytes(Text)); }

        static byte[] Png(Image Picture)
        {
            var ms = new MemoryStream();
            Picture.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        [Fact]
        public void CreatePacksDefaultXexUnderItsShortName()
        {
            var Creator = new QuickBootX();
            Assert.True(Creator.UpdateConfig("Hdd:\\Games\\", "a.xex"));
            Assert.True(Creator.CreatePackage("Game", false, true, Drive, "About"));
            byte[] Data = Package("Game");
            // The packed name is default.xex, not the a.xex given to UpdateConfig, and the packed
            // bytes are those of the copied Include file.
            Assert.True(Holds(Data, "default.xex"));
            Assert.True(Holds(Data, File.ReadAllBytes(Path.Combine(Dir, "Include", "default.xex"))));
        }

        [Fact]
        public void UpdateConfigReplacesTheLaunchPathThatIsPacked()
        {
            var Creator = new QuickBootX();
            Assert.True(Creator.UpdateConfig("Hdd:\\Old\\", "old.xex"));
            // The second call must overwrite, not append: both the exact file text and the absence
            // of old.xex in the package check that.
            Assert.True(Creator.UpdateConfig("Hdd:\\Games\\Halo\\", "default.xex"));
            Assert.Equal("Hdd:\\Games\\Halo\\default.xex" + Environment.NewLine, File.ReadAllText(Path.Combine(Dir, "Include", "config.ini")));
            Assert.True(Creator.CreatePackage("Game", false, false, Drive, "About"));
            Assert.True(Holds(Package("Game"), "Hdd:\\Games\\Halo\\default.xex"));
            Assert.False(Holds(Package("Game"), "old.xex"));
        }

        [Fact]
        public void UpdateImagePacksPngOnlyIntoThatPackage()
        {
            var Creator = new QuickBootX();
            Creator.UpdateConfig("Hdd:\\", "a.xex");
            var Picture = new Bitmap(3, 2);
            Picture.SetPixel(1, 1, Color.Red);
            Assert.True(Creator.UpdateImage(Picture));
            Assert.True(Creator.CreatePackage("First", false, true, Drive, "About"));
            // There is no UpdateImage between the two calls, so the picture is expected to go into
            // one package only.
            Assert.True(Creator.CreatePackage("Second", false, true, Drive, "About"));
            byte[] Image = Png(Picture);
            Assert.Equal(2, Count(Package("First"), Image)); //package image and content image
            Assert.False(Holds(Package("Second"), Image));
        }

        [Fact]
        public void CreatePackageWritesHeaderUnderCleanedNameAndDemoFolder()
        {
            var Creator = new QuickBootX();
            Creator.UpdateConfig("Hdd:\\", "a.xex");
            // Spaces, angle brackets, colon, quotes, plus, comma, slashes, pipe, question mark,
            // star, equals, semicolon and dot are all dropped from the file name, giving
            // MyGame12abcdefgh, while the header keeps the raw name.
            Assert.True(Creator.CreatePackage("My <Game>: \"1\" + 2, a/b\\c|d?e*f=g;h.", false, true, Drive, "Some words"));
            byte[] Data = Package("MyGame12abcdefgh");
            foreach (string Text in new[] { "LIVE", "My <Game>", "Some words", "F586558", "QuickBoot" }) { Assert.True(Holds(Data, Text)); }
            Assert.True(Holds(Data, new byte[] { 0xC0, 0xDE, 0x99, 0x99 }));
            Assert.True(Creator.CreatePackage("Demo Game", true, true, Drive, "Some words"));
            Assert.True(Holds(Package("DemoGame", true), new byte[] { 0, 8, 0, 0 })); //GameDemo
            Assert.False(File.Exists(Path.Combine(Folder(false), "DemoGame")));
            File.WriteAllText(Dir + "/file", ""); //a save drive where no folder can be made
            // Making Dir/file/Content fails because Dir/file is a file, so CreatePackage returns
            // false after one message; the call after it shows the same Creator still works.
            Assert.False(Creator.CreatePackage("Game", false, true, Dir + "/file/", "Some words"));
            Assert.Equal(1, Closed);
            Assert.True(Creator.CreatePackage("Game", false, true, Drive, "Some words"));
        }

        [Fact]
        public void ResetFailsWithAMessageWhenDefaultXexIsMissing()
        {
            File.Delete(Path.Combine(Dir, "Include", "default.xex"));
            Assert.False(new QuickBootX().Reset());
            // Two forms must be closed, so the missing file leads to two messages.
            Assert.Equal(2, Closed);
        }

        [Fact]
        public void CreatePackageWithoutConfigFailsAndWritesNothing()
        {
            var Creator = new QuickBootX();
            Assert.False(Creator.CreatePackage("Game", false, true, Drive, "About"));
            Assert.Equal(1, Closed);
            Assert.False(Directory.Exists(Drive));
        }

        [Fact]
        public void UpdateImageFailsWithAMessageOnADisposedImage()
        {
            var Picture = new Bitmap(2, 2);
            Picture.Dispose();
            var Creator = new QuickBootX();
            Assert.False(Creator.UpdateImage(Picture));
            Assert.Equal(1, Closed);
        }
    }
}
