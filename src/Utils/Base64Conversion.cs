using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace IconExtractor.Utils
{
    /// <summary>
    /// Converts between images and base64 text; every failure is rethrown as
    /// InvalidOperationException with the original as inner exception.
    /// </summary>
    public class Base64Conversion
    {

        /// <summary>
        /// A null format throws NullReferenceException here, which the catch wraps as
        /// InvalidOperationException rather than ArgumentNullException.
        /// </summary>
        public string ImageToBase64String(Image image, ImageFormat format)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    if (format.Equals(ImageFormat.Png))
                    {
                        image.Save(ms, ImageFormat.Png);
                    }
                    else
                    {
                        image.Save(ms, format);
                    }

                    byte[] imageBytes = ms.ToArray();
                    return Convert.ToBase64String(imageBytes);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to convert image to base64: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The stream is left open, as GDI+ reads it while the image lives; disposing the image is
        /// enough.
        /// </summary>
        public Image Base64StringToImage(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
                throw new ArgumentException("Base64 string cannot be null or empty", nameof(base64String));

            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64String);

                return Image.FromStream(new MemoryStream(imageBytes));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to convert base64 to image: " + ex.Message, ex);
            }
        }
    }
}
