/*
 * Produces WPF image sources from shell icons, GDI+ bitmaps and packed resources. The public icon
 * getters ask the Windows shell for an icon through SHGetFileInfo, copy it into a managed Icon and
 * free the native handle. ToImageSource then turns an Icon or a Bitmap into an ImageSource that
 * can be bound.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopClient.Tray.Utils
{
    public static class ImageUtils
    {
        private const string RESOURCES_ASSEMBLY = "pack://application:,,,/DesktopClient.Resources;component/Resources/";

        public static Icon GetFileIcon(string filepath)
        {
            // UseFileAttributes makes the shell pick the icon from the name and the attribute
            // value passed in, so the path does not need to exist.
            return GetFileIcon(filepath, NativeMethods.SHGFI.Icon | NativeMethods.SHGFI.UseFileAttributes);
        }

        public static Icon GetFolderIcon(string filepath)
        {
            return GetFolderIcon(filepath, NativeMethods.SHGFI.Icon);
        }

        public static ImageSource ToImageSource(this Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        public static ImageSource GetResourceByName(string name)
        {
            return new ImageSourceConverter().ConvertFromString(RESOURCES_ASSEMBLY + name) as ImageSource;
        }

        internal static ImageSource ToImageSource(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                // OnLoad decodes the image fully right away, so the frame stays usable after the
                // memory stream is disposed.
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        private static Icon GetFileIcon(string name, NativeMethods.SHGFI flags)
        {
            return GetIcon(name, flags, 128);
        }

        private static Icon GetFolderIcon(string name, NativeMethods.SHGFI flags)
        {
            return GetIcon(name, flags, 16);
        }

        private static Icon GetIcon(string name, NativeMethods.SHGFI flags, uint attributes)
        {
            var fileinfo = new NativeMethods.SHFILEINFO();

            NativeMethods.SHGetFileInfo(name, attributes, ref fileinfo,
                (uint) Marshal.SizeOf(fileinfo),
                (uint) flags);
            // Icon.FromHandle does not take ownership of the handle, so the clone is the copy that
            // remains valid after DestroyIcon frees the shell's handle.
            var icon = (Icon) Icon.FromHandle(fileinfo.hIcon).Clone();

            NativeMethods.DestroyIcon(fileinfo.hIcon);

            return icon;
        }
    }
}
