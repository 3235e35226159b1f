using System.Collections.Generic;

namespace IconExtractor.Utils
{
    public static class IconExtractionHelper
    {
        /// <summary>
        /// Thin wrapper returning only the base64 PNG strings, in the order IconHelper produced
        /// them.
        /// </summary>
        public static List<string> ExtractIcons(string filePath, Enums.IconType type, Enums.IconSize preferredSize = Enums.IconSize.Standard32, string qualityMode = "Enhanced")
        {
            var icons = IconHelper.ExtractIcons(filePath, type, preferredSize, qualityMode);
            var result = new List<string>();

            foreach (var icon in icons)
            {
                result.Add(icon.ImageBase64);
            }

            return result;
        }
    }
}
