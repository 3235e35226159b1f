/*
 * Runs the extractor from the command line. It reads a file path, a file kind, an optional size, a
 * quality mode and an output folder, and gets the icons as Base64 strings. It writes each icon to
 * disk and prints its path and pixel size, then the total count.
 */
using System;
using System.IO;
using IconExtractor.Enums;
using IconExtractor.Utils;

namespace IconExtractor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: IconExtractor.exe <file> <EXE|DLL|ICON> [size] [qualityMode] [outputFolder]");
                return 1;
            }

            // Parsing ignores case, so "icon" matches ICON; an unknown name throws rather than
            // returning an error code.
            var type = (IconType)Enum.Parse(typeof(IconType), args[1], true);
            // A numeric size such as 64 parses even though only Standard32 is named.
            var size = args.Length > 2 ? (IconSize)Enum.Parse(typeof(IconSize), args[2], true) : IconSize.Standard32;
            string qualityMode = args.Length > 3 ? args[3] : "Enhanced";
            string folder = args.Length > 4 ? args[4] : Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);

            var icons = IconExtractionHelper.ExtractIcons(args[0], type, size, qualityMode);
            string name = Path.GetFileNameWithoutExtension(args[0]);
            for (int i = 0; i < icons.Count; i++)
            {
                string path = Path.Combine(folder, $"{name}_{i}.png");
                File.WriteAllBytes(path, Convert.FromBase64String(icons[i]));
                using (var image = new Base64Conversion().Base64StringToImage(icons[i]))
                {
                    Console.WriteLine($"{path} {image.Width}x{image.Height}");
                }
            }

            Console.WriteLine($"{icons.Count} icon(s) extracted");
            return 0;
        }
    }
}
