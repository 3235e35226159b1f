/*
 * These xUnit tests call IconExtractionHelper.ExtractIcons on an .ico file, two executables with
 * icon groups, and files without icons. Each result is decoded and described by its size and
 * centre colour. Other tests run Program.Main with console output captured, and round-trip an
 * image through Base64Conversion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using IconExtractor.Enums;
using IconExtractor.Utils;
using Xunit;

namespace IconExtractor.Tests
{
    // app.ico holds a red 16, a green 32 and a blue 48 pixel image. This assembly carries them as
    // its ApplicationIcon (group 32512); GroupIconFixture.dll carries them as the group APP.
    public class ExtractionTests
    {
        /// <summary>
        /// Fixture files are looked up beside the test assembly.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Ico = Path.Combine(Dir, "app.ico");
        private static readonly string GroupNamedPe = Path.Combine(Dir, "GroupIconFixture.dll");
        /// <summary>
        /// The test assembly itself serves as the executable with group 32512.
        /// </summary>
        private static readonly string Group32512Pe = typeof(ExtractionTests).Assembly.Location;

        // "<width>x<height> <colour of the centre pixel>" of each icon.
        private static List<string> Extract(string file, IconType type, int size, string mode = "Enhanced")
        {
            return IconExtractionHelper.ExtractIcons(file, type, (IconSize)size, mode).Select(base64 =>
            {
                // Copied into a Bitmap because GetPixel is a Bitmap member.
                using (var image = new Bitmap(new Base64Conversion().Base64StringToImage(base64)))
                {
                    var c = image.GetPixel(image.Width / 2, image.Height / 2);
                    // A colour gets a name only when one channel is above 200 and both others are
                    // below 50, e.g. (255, 0, 0) is red.
                    string colour = c.R > 200 && c.G < 50 && c.B < 50 ? "red" : c.G > 200 && c.R < 50 && c.B < 50 ? "green"
                        : c.B > 200 && c.R < 50 && c.G < 50 ? "blue" : c.ToString();
                    return $"{image.Width}x{image.Height} {colour}";
                }
            }).ToList();
        }

        [Fact]
        public void IcoAtAHeldSizeGivesThatImageAlone()
        {
            Assert.Equal(new[] { "32x32 green" }, Extract(Ico, IconType.ICON, 32));
        }

        [Fact]
        public void IcoAtALackingSizeGivesEachImageOnceScaledUp()
        {
            // No 64 pixel image exists, so all three come back at 64, from the 48 pixel blue down
            // to the 16 pixel red.
            Assert.Equal(new[] { "64x64 blue", "64x64 green", "64x64 red" }, Extract(Ico, IconType.ICON, 64));
        }

        [Fact]
        public void MissingFileGivesNoIcons()
        {
            Assert.Empty(Extract(Path.Combine(Dir, "missing.ico"), IconType.ICON, 32));
        }

        [Fact]
        public void EnhancedReadsEachImageOfNamedAndHighGroupsFromTheResources()
        {
            // Every image of the group comes back at 48 pixels, with the 16 and 32 pixel ones
            // resized.
            Assert.Equal(new[] { "48x48 red", "48x48 green", "48x48 blue" }, Extract(GroupNamedPe, IconType.DLL, 48));
            Assert.Equal(new[] { "48x48 red", "48x48 green", "48x48 blue" }, Extract(Group32512Pe, IconType.DLL, 48));
        }

        [Fact]
        public void OtherModesTakeTheImageClosestToTheSize()
        {
            // Standard mode returns a single icon, the blue one that is already 48 pixels.
            Assert.Equal(new[] { "48x48 blue" }, Extract(Group32512Pe, IconType.DLL, 48, "Standard"));
        }

        [Fact]
        public void PeWithoutIconsAndOtherFilesGiveNoIcons()
        {
            // The assembly holding IconHelper is expected to carry no icons, and the JSON file is
            // not an executable at all.
            Assert.Empty(Extract(typeof(IconHelper).Assembly.Location, IconType.EXE, 32));
            Assert.Empty(Extract(Path.Combine(Dir, "xunit.runner.json"), IconType.EXE, 32));
        }

        [Fact]
        public void StartWritesAndReportsEachIcon()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var output = new StringWriter();
            var console = Console.Out;
            // Output is captured so the printed lines can be checked; the finally block restores
            // the console for other tests.
            Console.SetOut(output);
            try
            {
                // Fewer than two arguments prints usage and returns 1.
                Assert.Equal(1, Program.Main(new string[0]));
                Assert.Equal(0, Program.Main(new[] { Ico, "icon", "64", "Enhanced", folder }));
            }
            finally
            {
                Console.SetOut(console);
            }

            var files = Enumerable.Range(0, 3).Select(i => Path.Combine(folder, $"app_{i}.png")).ToList();
            // Each of the three files must be reported at 64x64.
            Assert.All(files, file => Assert.Contains($"{file} 64x64", output.ToString()));
            Assert.Contains("3 icon(s) extracted", output.ToString());
            using (var image = Image.FromFile(files[2]))
                Assert.Equal(new Size(64, 64), image.Size);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Base64RoundTripsAnImageAndRejectsBadInput()
        {
            var conversion = new Base64Conversion();
            using (var bitmap = new Bitmap(3, 2))
            {
                bitmap.SetPixel(1, 1, Color.Red);
                using (var back = new Bitmap(conversion.Base64StringToImage(conversion.ImageToBase64String(bitmap, ImageFormat.Png))))
                {
                    Assert.Equal(new Size(3, 2), back.Size);
                    Assert.Equal(Color.Red.ToArgb(), back.GetPixel(1, 1).ToArgb());
                }
            }

            // Empty text, text that isn't Base64 and a null image each throw a different exception
            // type.
            Assert.Throws<ArgumentException>(() => conversion.Base64StringToImage(""));
            Assert.Throws<InvalidOperationException>(() => conversion.Base64StringToImage("not base64!"));
            Assert.Throws<ArgumentNullException>(() => conversion.ImageToBase64String(null, ImageFormat.Png));
        }
    }
}
