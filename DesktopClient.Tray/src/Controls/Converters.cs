/*
 * WPF value converters that turn bound data into images or visibility for the tray views. File
 * paths become the shell icon for their extension, cached per extension, with a default icon as
 * fallback. Transfer statuses map to bundled icons, and icon statuses map to application icons
 * cached in a static dictionary. The visibility converters show or collapse elements depending on
 * whether a string is empty or a count exceeds one. Those deriving from MarkupExtension return
 * themselves from ProvideValue so XAML can create them inline without a resource entry. None
 * converts back: two throw and the rest return null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

using log4net;

using TorneTor.Model.Transfer;
using System.Windows.Data;
using System.Windows.Media;
using DesktopClient.Tray.Utils;
using System.Windows.Markup;
using static TorneTor.Notifications;
using TorneTor.Resources;
using System.Windows;
using TorneTor.Model.Registry;

namespace DesktopClient.Tray.Controls
{
    class PathToImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// Shared fallback used for non-string values, paths without an extension, missing icons
        /// and any lookup error.
        /// </summary>
        private static readonly ImageSource defaultFileIcon = ImageUtils.GetResourceByName("file_default.png");
        /// <summary>
        /// Keyed by extension, so all files of one type share one image; entries are weakly held
        /// and may vanish, which the lookup treats as a miss.
        /// </summary>
        private static readonly WeakReferenceCache<string, ImageSource> imageCache = new WeakReferenceCache<string, ImageSource>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var path = value as string;

            // Any exception while reading the shell icon is swallowed, so a bad path still shows
            // the default icon.
            if (path != null)
            {
                try
                {
                    return GetAssociatedFileTypeIcon(path);
                }
                catch
                {
                }
            }

            return defaultFileIcon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static ImageSource GetAssociatedFileTypeIcon(string filename)
        {
            // For example, C:\docs\report.pdf gives .pdf, while a name with no dot or a trailing
            // separator gives an empty string and the default icon.
            var extension = Path.GetExtension(filename);
            if (string.IsNullOrEmpty(extension))
            {
                return defaultFileIcon;
            }

            // A null result means never cached or already collected; only successful conversions
            // are stored, so a missing icon is looked up again next time.
            var cachedImageSource = imageCache[extension];
            if(cachedImageSource != null)
            {
                return cachedImageSource;
            }

            var icon = ImageUtils.GetFileIcon(extension);
            if (icon == null)
            {
                return defaultFileIcon;
            }

            var imageSource = ImageUtils.ToImageSource(icon);
            imageCache[extension] = imageSource;

            return imageSource;
        }
    }


    public class StatusToSyncIconConverter : IValueConverter
    {
        private const string DOWNLOADING_BLACK_ICON = "download_black.png";
        private const string UPLOADING_BLACK_ICON = "upload_black.png";
        private const string FINISHED_BLACK_ICON = "finished_black.png";
        private const string TRANSFER_ABORTED = "transfer_aborted.png";

        private static readonly ILog logger = LogManager.GetLogger(typeof(StatusToSyncIconConverter));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-status values become null through the as cast and fall to the warning below, as
            // does any status without a case.
            switch (value as FileTransferStatus?)
            {
                case FileTransferStatus.IN_PROGRESS_DOWN:
                    return ImageUtils.GetResourceByName(DOWNLOADING_BLACK_ICON);

                case FileTransferStatus.IN_PROGRESS_UP:
                    return ImageUtils.GetResourceByName(UPLOADING_BLACK_ICON);

                // Both abort directions share one icon.
                case FileTransferStatus.ABORTED_DOWN:
                case FileTransferStatus.ABORTED_UP:
                    return ImageUtils.GetResourceByName(TRANSFER_ABORTED);

                case FileTransferStatus.COMPLETED:
                    return ImageUtils.GetResourceByName(FINISHED_BLACK_ICON);
            }

            // Returning null leaves the bound image empty.
            logger.WarnFormat("Unable to find icon for for value: {0}", value);
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class IconStatusConverter : MarkupExtension, IValueConverter {

        /// <summary>
        /// Shared by every instance and filled lazily; null results are stored too, so a status
        /// with no icon or a failed conversion is not retried.
        /// </summary>
        private static Dictionary<IconStatus, ImageSource> images = new Dictionary<IconStatus, ImageSource>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Binding.DoNothing keeps the target's current value instead of clearing it when there
            // is no image.
            return ToImageSource(value as IconStatus?) ?? Binding.DoNothing;
        }

        private ImageSource ToImageSource(IconStatus? iconStatus) {
            if (null == iconStatus) {
                return null;
            }

            if (images.ContainsKey(iconStatus.Value)) {
                return images[iconStatus.Value];
            }

            var icon = GetIcon(iconStatus);
            var imgSource = icon == null ? null : TryGetImageSource(icon);

            images[iconStatus.Value] = imgSource;
            return imgSource;
        }

        private static ImageSource TryGetImageSource(Icon icon) {
            try {
                return ImageUtils.ToImageSource(icon);
            } catch {
                return null;
            }
        }

        private static Icon GetIcon(IconStatus? iconStatus) {
            switch (iconStatus) {
                case IconStatus.ERROR:
                    return Assets.error;
                case IconStatus.SUCCESS:
                    return Assets.success;
                case IconStatus.SYNCING:
                    return Assets.syncing;
                case IconStatus.CHANGED:
                    return Assets.changed;
                case IconStatus.CONFLICT:
                    return Assets.conflict;
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return null;
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }
    }

    public class StringNotEmptyToVisibilityConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible only when the value is null, empty or not a string; any text collapses the
            // element, the reverse of the last converter in this file.
            return string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed; 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
    
    public class CountToVisibilityConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The lifted comparison is false for null or non-int values, so 0 and 1 collapse and 2
            // or more shows.
            return (value as int?) > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    public class StringNullOrEmptyToVisibilityConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Shows the element only for non-empty strings.
            return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
    
}
