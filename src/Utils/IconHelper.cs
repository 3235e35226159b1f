using IconExtractor.Enums;
using IconExtractor.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace IconExtractor.Utils
{
    /// <summary>
    /// Enhanced IconHelper with high-quality extraction capabilities.
    /// </summary>
    public class IconHelper
    {
        /// <summary>
        /// Errors, including a missing file, are logged and yield an empty list rather than thrown.
        /// Types other than EXE, DLL and ICON also give an empty list.
        /// </summary>
        public static List<IconInfo> ExtractIcons(string filePath, IconType type, IconSize preferredSize = IconSize.Standard32, string qualityMode = "Enhanced")
        {
            var icons = new List<IconInfo>();

            try
            {
                if (!File.Exists(filePath))
                    throw new FileNotFoundException($"File not found: {filePath}");

                switch (type)
                {
                    case IconType.EXE:
                    case IconType.DLL:
                        icons = ExtractFromExecutable(filePath, preferredSize, qualityMode);
                        break;
                    case IconType.ICON:
                        icons = ExtractFromIconFile(filePath, preferredSize, qualityMode);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting icons: {ex.Message}");
            }

            return icons;
        }

        /// <summary>
        /// Any qualityMode other than exactly "Enhanced" (case sensitive) goes straight to the
        /// fallback route.
        /// </summary>
        private static List<IconInfo> ExtractFromExecutable(string filePath, IconSize preferredSize, string qualityMode = "Enhanced")
        {
            var icons = new List<IconInfo>();
            int size = (int)preferredSize;

            try
            {
                // Method 1: Enhanced extraction for highest quality
                if (qualityMode == "Enhanced")
                {
                    var enhancedIcons = EnhancedIconExtractor.ExtractHighQualityIcons(filePath, size);
                    if (enhancedIcons.Count > 0)
                    {
                        for (int i = 0; i < enhancedIcons.Count; i++)
                        {
                            try
                            {
                                var icon = enhancedIcons[i];
                                if (icon != null)
                                {
                                    string base64Icon = new Base64Conversion().ImageToBase64String(icon, ImageFormat.Png);
                                    if (!string.IsNullOrEmpty(base64Icon))
                                    {
                                        // IconInfo index is the position in the enhanced list,
                                        // which spans all groups and need not match the file's
                                        // icon index.
                                        icons.Add(new IconInfo(i, base64Icon));
                                    }
                                    icon.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error processing enhanced icon {i}: {ex.Message}");
                            }
                        }

                        // An empty enhanced result, or one where every conversion failed, drops
                        // through to the fallback.
                        if (icons.Count > 0) return icons;
                    }
                }

                // Method 2: Fallback to original method with size attempts
                icons = ExtractFromExecutableFallback(filePath, preferredSize);

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Enhanced extraction failed, using fallback: {ex.Message}");
                icons = ExtractFromExecutableFallback(filePath, preferredSize);
            }

            return icons;
        }

        private static List<IconInfo> ExtractFromExecutableFallback(string filePath, IconSize preferredSize)
        {
            var icons = new List<IconInfo>();
            var helper = new IconsExtractHelper();
            var iconsCount = helper.GetCountIcon(filePath);
            int size = (int)preferredSize;

            for (int iconIndex = 0; iconIndex < iconsCount; iconIndex++)
            {
                try
                {
                    // Try to get the largest/best quality icon available
                    System.Drawing.Icon icon = null;

                    // First try to get icon at exact size
                    try
                    {
                        icon = helper.GetIconAtSize(filePath, iconIndex, size);
                    }
                    catch { }

                    // If exact size failed or icon is too small, try other methods
                    if (icon == null || icon.Width < size * 0.7)
                    {
                        try
                        {
                            var largeIcon = helper.GetLargeIcon(filePath, iconIndex);
                            if (largeIcon != null && (icon == null || largeIcon.Width > icon.Width))
                            {
                                icon?.Dispose();
                                icon = largeIcon;
                            }
                            else
                            {
                                largeIcon?.Dispose();
                            }
                        }
                        catch { }
                    }

                    // Final fallback to small icon
                    if (icon == null)
                    {
                        try
                        {
                            icon = helper.GetSmallIcon(filePath, iconIndex);
                        }
                        catch { }
                    }

                    if (icon != null)
                    {
                        // Convert with enhanced quality
                        var bitmap = ConvertIconToBitmapEnhanced(icon, size);
                        string base64Icon = new Base64Conversion().ImageToBase64String(bitmap, ImageFormat.Png);

                        if (!string.IsNullOrEmpty(base64Icon))
                        {
                            icons.Add(new IconInfo(iconIndex, base64Icon));
                        }

                        icon.Dispose();
                        bitmap.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error extracting fallback icon {iconIndex}: {ex.Message}");
                }
            }

            return icons;
        }

        /// <summary>
        /// Returns one icon if the exact size loads; otherwise one entry per distinct available
        /// size, deduplicated by identical PNG output.
        /// </summary>
        private static List<IconInfo> ExtractFromIconFile(string filePath, IconSize preferredSize, string qualityMode = "Enhanced")
        {
            var icons = new List<IconInfo>();
            int size = (int)preferredSize;

            try
            {
                // First try to load with the exact dimensions
                try
                {
                    using (var icon = new System.Drawing.Icon(filePath, size, size))
                    {
                        // The Icon constructor picks the closest image, so the size check confirms
                        // an exact match was found.
                        if (icon.Width == size && icon.Height == size)
                        {
                            var bitmap = ConvertIconToBitmapEnhanced(icon, size);
                            string base64Icon = new Base64Conversion().ImageToBase64String(bitmap, ImageFormat.Png);

                            if (!string.IsNullOrEmpty(base64Icon))
                            {
                                icons.Add(new IconInfo(0, base64Icon));
                                bitmap.Dispose();
                                return icons;
                            }

                            bitmap.Dispose();
                        }
                    }
                }
                catch { }

                // If exact size doesn't work, extract all available sizes
                var sizes = new int[] { 256, 128, 96, 64, 48, 32, 24, 16 };
                var availableIcons = new List<(int size, System.Drawing.Icon icon)>();

                // Extract all available sizes
                foreach (int iconSize in sizes)
                {
                    try
                    {
                        using (var icon = new System.Drawing.Icon(filePath, iconSize, iconSize))
                        {
                            if (icon.Width == iconSize)
                            {
                                // Cloned because the using disposes the original; clones are
                                // disposed in the processing loop below.
                                availableIcons.Add((iconSize, (System.Drawing.Icon)icon.Clone()));
                            }
                        }
                    }
                    catch { }
                }

                // Also try to extract default icon
                try
                {
                    using (var defaultIcon = new System.Drawing.Icon(filePath))
                    {
                        bool alreadyExists = false;
                        foreach (var iconData in availableIcons)
                        {
                            if (defaultIcon.Width == iconData.size)
                            {
                                alreadyExists = true;
                                break;
                            }
                        }
                        if (!alreadyExists)
                        {
                            availableIcons.Add((defaultIcon.Width, (System.Drawing.Icon)defaultIcon.Clone()));
                        }
                    }
                }
                catch { }

                // Process all extracted icons
                for (int i = 0; i < availableIcons.Count; i++)
                {
                    try
                    {
                        var (iconSize, icon) = availableIcons[i];

                        // Use the larger of requested size or actual icon size for better quality
                        int targetSize = Math.Max(iconSize, size);

                        var bitmap = ConvertIconToBitmapEnhanced(icon, targetSize);
                        string base64Icon = new Base64Conversion().ImageToBase64String(bitmap, ImageFormat.Png);

                        if (!string.IsNullOrEmpty(base64Icon))
                        {
                            // Avoid duplicates
                            bool isDuplicate = false;
                            foreach (var existingIcon in icons)
                            {
                                if (existingIcon.ImageBase64 == base64Icon)
                                {
                                    isDuplicate = true;
                                    break;
                                }
                            }

                            if (!isDuplicate)
                            {
                                // Index is the output position, so indexes stay contiguous after
                                // duplicates are skipped.
                                icons.Add(new IconInfo(icons.Count, base64Icon));
                            }
                        }

                        icon.Dispose();
                        bitmap.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing icon size {availableIcons[i].size}: {ex.Message}");
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting ICO file: {ex.Message}");
            }

            return icons;
        }

        /// <summary>
        /// preferredSize 0 or below keeps native size. On failure it falls back to a plain
        /// conversion at native size.
        /// </summary>
        private static Bitmap ConvertIconToBitmapEnhanced(System.Drawing.Icon icon, int preferredSize)
        {
            try
            {
                // Create high-resolution bitmap
                Bitmap bitmap = new Bitmap(icon.Width, icon.Height, PixelFormat.Format32bppArgb);

                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // Set high quality rendering options
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

                    // Clear background
                    g.Clear(Color.Transparent);

                    // Draw the icon
                    g.DrawIcon(icon, 0, 0);
                }

                // Only resize if the preferred size is valid and different
                if (preferredSize > 0 && (bitmap.Width != preferredSize || bitmap.Height != preferredSize))
                {
                    // Only upscale if the original is significantly smaller, avoid downscaling
                    if (preferredSize > bitmap.Width || Math.Abs(preferredSize - bitmap.Width) > bitmap.Width * 0.5)
                    {
                        var resized = ResizeWithHighQuality(bitmap, preferredSize, preferredSize);
                        bitmap.Dispose();
                        return resized;
                    }
                }

                return bitmap;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ConvertIconToBitmapEnhanced: {ex.Message}");
                // Fallback to basic conversion
                return ConvertIconToBitmap(icon);
            }
        }

        private static Bitmap ResizeWithHighQuality(Bitmap original, int newWidth, int newHeight)
        {
            Bitmap resized = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(resized))
            {
                // Use the best interpolation mode for upscaling
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

                // Use text rendering hint for better edge quality
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                g.Clear(Color.Transparent);
                g.DrawImage(original, 0, 0, newWidth, newHeight);
            }

            return resized;
        }

        private static Bitmap ConvertIconToBitmap(System.Drawing.Icon icon)
        {
            using (var originalBitmap = icon.ToBitmap())
            {
                var highQualityBitmap = new Bitmap(originalBitmap.Width, originalBitmap.Height,
                    PixelFormat.Format32bppArgb);

                using (var g = Graphics.FromImage(highQualityBitmap))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                    g.DrawImage(originalBitmap, 0, 0, originalBitmap.Width, originalBitmap.Height);
                }

                return highQualityBitmap;
            }
        }
    }
}
