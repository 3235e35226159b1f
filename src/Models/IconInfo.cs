/*
 * Holds an integer index together with an image encoded as Base64 text.
 */
namespace IconExtractor.Models
{
    public class IconInfo
    {
        public IconInfo(int index, string imageBase64)
        {
            Index = index;
            ImageBase64 = imageBase64;
        }

        public int Index { get; }

        public string ImageBase64 { get; }
    }
}
