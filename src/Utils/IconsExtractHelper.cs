using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace IconExtractor.Utils
{
    /// <summary>
    /// Reads icons of an executable by index through the shell API. Every icon returned is the
    /// caller's to dispose; null means none could be had.
    /// </summary>
    public class IconsExtractHelper
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern uint PrivateExtractIcons(string szFileName, int nIconIndex, int cxIcon, int cyIcon,
            IntPtr[] phicon, uint[] piconid, uint nIcons, uint flags);

        public int GetCountIcon(string filePath)
        {
            return (int)EnhancedIconExtractor.ExtractIconEx(filePath, -1, null, null, 0);
        }

        public Icon GetIconAtSize(string filePath, int index, int size)
        {
            IntPtr[] handles = new IntPtr[1];
            PrivateExtractIcons(filePath, index, size, size, handles, new uint[1], 1, 0);
            return ToIcon(handles[0]);
        }

        public Icon GetLargeIcon(string filePath, int index)
        {
            IntPtr[] handles = new IntPtr[1];
            EnhancedIconExtractor.ExtractIconEx(filePath, index, handles, null, 1);
            return ToIcon(handles[0]);
        }

        public Icon GetSmallIcon(string filePath, int index)
        {
            IntPtr[] handles = new IntPtr[1];
            EnhancedIconExtractor.ExtractIconEx(filePath, index, null, handles, 1);
            return ToIcon(handles[0]);
        }

        /// <summary>
        /// An icon from a handle doesn't own it, so a clone is kept and the handle destroyed.
        /// </summary>
        private static Icon ToIcon(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                return null;

            try
            {
                using (Icon icon = Icon.FromHandle(handle))
                {
                    return (Icon)icon.Clone();
                }
            }
            finally
            {
                EnhancedIconExtractor.DestroyIcon(handle);
            }
        }
    }
}
