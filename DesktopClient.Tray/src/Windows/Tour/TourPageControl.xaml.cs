using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TorneTor.Persistence.Tour;

namespace DesktopClient.Tray.Windows.Tour
{
	/**
	 * <summary>TourPageControl is a XAML UserControl that is used to display the contents of a TourPage.</summary>
	 *
	 * <see cref="UserControl"/>
	 */
	public partial class TourPageControl : UserControl
	{
		/// <summary>
		/// Already holds the leading underscore, unlike the culture branch, which adds it in the
		/// format string.
		/// </summary>
		private readonly string DEFAULT_LANGUAGE_NAME = "_en";
		private readonly string TOUR_IMAGES_EXTENSION = ".png";
		private readonly string TOUR_IMAGES_ROOT = "/DesktopClient.Resources;component/Tours/";
		public readonly TourPage TourPage;

		/**
		 * Creates a TourPageControl from a given TourPage.
		 *
		 * <param name="tourPage">The <see cref="TourPage"/> that contains the data.</param>
		 */
		public TourPageControl(TourPage tourPage)
		{
			InitializeComponent();
			this.TourPage = tourPage;
			this.PopulateData();
		}

		private void PopulateData()
		{
			this.Title.Content = this.TourPage.Title;
			this.Description.Text = this.TourPage.Description;
			this.SetBackgroundImage(this.TourPage.ImageSource);
		}

		/**
		 * Loads a wide screen Image for the TourWindow object.
		 * You can set the ImageSource of your TourPage to the first part of the image resource name. For example, a ImageSource of name "Tour" will look for the resource with the url "/DesktopClient.Resources;component/Tours/Tour_**user_ISO_639-1_code**.png"
		 *
		 * The image that should be loaded will be loaded correspondingly to the CurrentUICulture, falling back to the English image.
		 *
		 * <param name="imageName">The name of the image that should be loaded</param>
		 */
		private void SetBackgroundImage(string imageName)
		{
			// Example: ImageSource "Tour" under a German UI culture gives
			// "/DesktopClient.Resources;component/Tours/Tour_de.png".
			Uri uri = new Uri($"{TOUR_IMAGES_ROOT}{imageName}_{CultureInfo.CurrentUICulture.TwoLetterISOLanguageName}{TOUR_IMAGES_EXTENSION}", UriKind.Relative);

			// Falls back to the "_en" image when the culture-specific resource is missing; the
			// fallback path is not probed.
			if (!CanLoadResource(uri))
			{
				uri = new Uri($"{TOUR_IMAGES_ROOT}{imageName}{DEFAULT_LANGUAGE_NAME}{TOUR_IMAGES_EXTENSION}", UriKind.Relative);
			}

			Image.Source = new BitmapImage(uri);
		}

		/// <summary>
		/// Probes by opening the resource stream. A missing pack resource raises IOException and
		/// reads as false; any other exception propagates.
		/// </summary>
		private static bool CanLoadResource(Uri uri)
		{
			try
			{
				Application.GetResourceStream(uri);
				return true;
			}
			catch (IOException)
			{
				return false;
			}
		}
	}
}
