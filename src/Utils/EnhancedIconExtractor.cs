using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace IconExtractor.Utils
{
    /// <summary>
    /// Tries three routes in order: raw icon resources, ExtractIconEx, then LoadImage. A later
    /// route runs only when every earlier one produced nothing.
    /// </summary>
    public class EnhancedIconExtractor
    {
        #region P/Invoke Declarations

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern uint ExtractIconEx(string szFileName, int nIconIndex,
            IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool DestroyIcon(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindResource(IntPtr hModule, IntPtr lpName, IntPtr lpType);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindResource(IntPtr hModule, string lpName, IntPtr lpType);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool EnumResourceNames(IntPtr hModule, IntPtr lpszType, EnumResNameProc lpEnumFunc, IntPtr lParam);

        public delegate bool EnumResNameProc(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LockResource(IntPtr hResData);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadImage(IntPtr hinst, IntPtr lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        /// <summary>
        /// Standard Win32 resource type ids for single icon images and for icon group directories.
        /// </summary>
        private static readonly IntPtr RT_ICON = new IntPtr(3);
        private static readonly IntPtr RT_GROUP_ICON = new IntPtr(14);

        /// <summary>
        /// Data-file loading maps resources without running DllMain or resolving imports.
        /// </summary>
        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        private const uint LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020;
        private const uint IMAGE_ICON = 1;
        private const uint LR_DEFAULTCOLOR = 0x00000000;

        #endregion

        #region Main Extraction Methods

        /// <summary>
        /// Enhanced method to extract high-quality icons
        /// </summary>
        public static List<Bitmap> ExtractHighQualityIcons(string filePath, int preferredSize = 32)
        {
            // Never returns null; an empty list means every route failed. The caller owns and must
            // dispose the returned bitmaps.
            List<Bitmap> result = new List<Bitmap>();

            try
            {
                // Method 1: Try loading PE resources directly (most reliable for high quality)
                var resourceIcons = ExtractIconsFromResources(filePath, preferredSize);
                result.AddRange(resourceIcons);

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Resource extraction failed: {ex.Message}");
            }

            // Method 2: Try enhanced ExtractIconEx if resource method didn't work well
            if (result.Count == 0)
            {
                try
                {
                    var shellIcons = ExtractIconsWithMultipleSizes(filePath, preferredSize);
                    result.AddRange(shellIcons);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ExtractIconEx failed: {ex.Message}");
                }
            }

            // Method 3: LoadImage with multiple sizes
            if (result.Count == 0)
            {
                try
                {
                    var loadImageResult = ExtractUsingLoadImage(filePath, preferredSize);
                    if (loadImageResult != null)
                        result.Add(loadImageResult);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"LoadImage failed: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// Extract icons by reading PE file resources directly
        /// </summary>
        private static List<Bitmap> ExtractIconsFromResources(string filePath, int preferredSize)
        {
            var result = new List<Bitmap>();

            IntPtr hModule = IntPtr.Zero;
            try
            {
                // Load the file as a data file to read resources
                hModule = LoadLibraryEx(filePath, IntPtr.Zero, LOAD_LIBRARY_AS_IMAGE_RESOURCE | LOAD_LIBRARY_AS_DATAFILE);
                if (hModule == IntPtr.Zero)
                    return result;

                // Find all icon groups, named or numbered ("#id")
                var groupNames = new List<string>();
                EnumResourceNames(hModule, RT_GROUP_ICON, (module, type, name, param) =>
                {
                    groupNames.Add((name.ToInt64() >> 16) == 0 ? "#" + name.ToInt64() : Marshal.PtrToStringAuto(name));
                    return true;
                }, IntPtr.Zero);
                foreach (string groupName in groupNames)
                {
                    try
                    {
                        IntPtr iconGroupResource = FindResource(hModule, groupName, RT_GROUP_ICON);
                        if (iconGroupResource == IntPtr.Zero)
                            continue;

                        IntPtr loadedResource = LoadResource(hModule, iconGroupResource);
                        if (loadedResource == IntPtr.Zero)
                            continue;

                        IntPtr lockedResource = LockResource(loadedResource);
                        if (lockedResource == IntPtr.Zero)
                            continue;

                        uint resourceSize = SizeofResource(hModule, iconGroupResource);
                        if (resourceSize == 0)
                            continue;

                        byte[] iconGroupData = new byte[resourceSize];
                        // Copied out before FreeLibrary in the finally unmaps the module memory
                        // that lockedResource points into.
                        Marshal.Copy(lockedResource, iconGroupData, 0, (int)resourceSize);

                        // Parse the icon group
                        var iconsFromGroup = ParseIconGroup(hModule, iconGroupData, preferredSize);
                        result.AddRange(iconsFromGroup);

                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                if (hModule != IntPtr.Zero)
                    FreeLibrary(hModule);
            }

            return result;
        }

        /// <summary>
        /// Enhanced ExtractIconEx with multiple size attempts
        /// </summary>
        private static List<Bitmap> ExtractIconsWithMultipleSizes(string filePath, int preferredSize)
        {
            var result = new List<Bitmap>();

            try
            {
                // Get ALL icon count first
                uint iconCount = ExtractIconEx(filePath, -1, null, null, 0);
                if (iconCount == 0)
                    return result;

                for (int i = 0; i < iconCount; i++)
                {
                    // Try multiple extraction methods for each icon
                    var extractedIcon = GetBestQualityIcon(filePath, i, preferredSize);
                    if (extractedIcon != null)
                        result.Add(extractedIcon);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"ExtractIconsWithMultipleSizes error: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Get the best quality icon using multiple extraction attempts
        /// </summary>
        private static Bitmap GetBestQualityIcon(string filePath, int index, int preferredSize)
        {
            IntPtr[] largeIcons = new IntPtr[1];
            IntPtr[] smallIcons = new IntPtr[1];

            try
            {
                // First attempt: extract both large and small icons
                uint result = ExtractIconEx(filePath, index, largeIcons, smallIcons, 1);
                if (result == 0)
                    return null;

                // Try to use large icon first (usually higher quality)
                if (largeIcons[0] != IntPtr.Zero)
                {
                    var bitmap = ConvertIconHandleToBitmap(largeIcons[0], preferredSize);
                    if (bitmap != null)
                    {
                        // Check if it's good quality (has enough detail)
                        if (bitmap.Width >= preferredSize * 0.8 || bitmap.Height >= preferredSize * 0.8)
                            return bitmap;
                    }
                    bitmap?.Dispose();
                }

                // Fallback to small icon
                if (smallIcons[0] != IntPtr.Zero)
                {
                    var bitmap = ConvertIconHandleToBitmap(smallIcons[0], preferredSize);
                    return bitmap;
                }

                return null;
            }
            finally
            {
                // Clean up handles
                if (largeIcons[0] != IntPtr.Zero) DestroyIcon(largeIcons[0]);
                if (smallIcons[0] != IntPtr.Zero) DestroyIcon(smallIcons[0]);
            }
        }

        /// <summary>
        /// Extract using LoadImage with specific resource loading
        /// </summary>
        private static Bitmap ExtractUsingLoadImage(string filePath, int preferredSize)
        {
            IntPtr hModule = IntPtr.Zero;
            try
            {
                hModule = LoadLibraryEx(filePath, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
                if (hModule == IntPtr.Zero)
                    return null;

                // Try to load the main application icon
                IntPtr hIcon = LoadImage(hModule, new IntPtr(1), IMAGE_ICON,
                    preferredSize, preferredSize, LR_DEFAULTCOLOR);

                if (hIcon == IntPtr.Zero)
                    return null;

                var bitmap = ConvertIconHandleToBitmap(hIcon, preferredSize);
                // Destroyed after the copy is drawn, since the bitmap no longer depends on the
                // handle.
                DestroyIcon(hIcon);
                return bitmap;
            }
            finally
            {
                if (hModule != IntPtr.Zero)
                    FreeLibrary(hModule);
            }
        }

        /// <summary>
        /// Convert icon handle to high-quality bitmap
        /// </summary>
        private static Bitmap ConvertIconHandleToBitmap(IntPtr hIcon, int preferredSize)
        {
            try
            {
                using (Icon icon = Icon.FromHandle(hIcon))
                {
                    Bitmap bitmap = new Bitmap(icon.Width, icon.Height, PixelFormat.Format32bppArgb);

                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                        // Transparent clear keeps the alpha channel so the PNG output keeps
                        // transparent edges.
                        g.Clear(Color.Transparent);
                        g.DrawIcon(icon, 0, 0);
                    }

                    // If needed, resize to preferred size
                    if (bitmap.Width != preferredSize || bitmap.Height != preferredSize)
                    {
                        var resized = ResizeBitmap(bitmap, preferredSize, preferredSize);
                        bitmap.Dispose();
                        return resized;
                    }

                    return bitmap;
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Resource Parsing Methods

        /// <summary>
        /// Parse icon group data and extract individual icons
        /// </summary>
        private static List<Bitmap> ParseIconGroup(IntPtr hModule, byte[] groupData, int preferredSize)
        {
            var icons = new List<Bitmap>();

            try
            {
                if (groupData.Length < 6) return icons;

                // Parse icon group header
                int iconCount = BitConverter.ToUInt16(groupData, 4);
                int offset = 6;

                // Parse each icon entry
                for (int i = 0; i < iconCount && offset + 14 <= groupData.Length; i++)
                {
                    // Read icon header
                    int width = groupData[offset] == 0 ? 256 : groupData[offset];
                    int height = groupData[offset + 1] == 0 ? 256 : groupData[offset + 1];

                    // Get resource ID
                    int resourceId = BitConverter.ToUInt16(groupData, offset + 12);

                    try
                    {
                        // Load the actual icon resource
                        var iconBitmap = LoadIconResource(hModule, resourceId, width, height, preferredSize);
                        if (iconBitmap != null)
                        {
                            icons.Add(iconBitmap);
                        }
                    }
                    catch
                    {
                        // This continue skips the offset step, so after a throw later entries are
                        // read from the wrong position; LoadIconResource catches internally, so
                        // this branch is rarely reached.
                        continue;
                    }

                    offset += 14; // Move to next icon entry
                }
            }
            catch
            {
                // Return whatever icons we managed to extract
            }

            return icons;
        }

        /// <summary>
        /// Load individual icon resource
        /// </summary>
        private static Bitmap LoadIconResource(IntPtr hModule, int resourceId, int width, int height, int preferredSize)
        {
            try
            {
                IntPtr iconResource = FindResource(hModule, new IntPtr(resourceId), RT_ICON);
                if (iconResource == IntPtr.Zero)
                    return null;

                IntPtr loadedResource = LoadResource(hModule, iconResource);
                if (loadedResource == IntPtr.Zero)
                    return null;

                IntPtr lockedResource = LockResource(loadedResource);
                if (lockedResource == IntPtr.Zero)
                    return null;

                uint resourceSize = SizeofResource(hModule, iconResource);
                if (resourceSize == 0)
                    return null;

                byte[] iconData = new byte[resourceSize];
                Marshal.Copy(lockedResource, iconData, 0, (int)resourceSize);

                // Convert raw icon data to bitmap
                // Create ICO file format in memory
                byte[] icoData = CreateIcoFromIconData(iconData, width, height);

                using (var icoStream = new MemoryStream(icoData))
                {
                    using (var icon = new Icon(icoStream))
                    {
                        return ConvertIconHandleToBitmap(icon.Handle, preferredSize);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Create ICO file format from raw icon resource data
        /// </summary>
        private static byte[] CreateIcoFromIconData(byte[] iconData, int width, int height)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // ICO file header
                writer.Write((ushort)0);        // Reserved
                writer.Write((ushort)1);        // Type (1 = icon)
                writer.Write((ushort)1);        // Count

                // Icon directory entry
                writer.Write((byte)(width == 256 ? 0 : width));     // Width
                writer.Write((byte)(height == 256 ? 0 : height));   // Height
                writer.Write((byte)0);          // Color count
                writer.Write((byte)0);          // Reserved
                writer.Write((ushort)1);        // Planes
                // Always claims 32 bits per pixel regardless of the real image depth.
                writer.Write((ushort)32);       // Bit count
                writer.Write((uint)iconData.Length);  // Bytes in resource
                writer.Write((uint)22);         // Image offset

                // Write icon data
                writer.Write(iconData);

                return ms.ToArray();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Resize bitmap with high quality
        /// </summary>
        private static Bitmap ResizeBitmap(Bitmap original, int newWidth, int newHeight)
        {
            Bitmap resized = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.Clear(Color.Transparent);
                g.DrawImage(original, 0, 0, newWidth, newHeight);
            }

            return resized;
        }

        #endregion
    }
}
