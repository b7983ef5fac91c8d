/*
 * Offers an update picked for the current UI culture (falling back to en-US) and for the 64- or
 * 32-bit OS. It downloads the installer to a fixed file under the local data path and checks it
 * against the expected SHA-512 before allowing install. UpdateWindowState decides whether the
 * update is ready or still available. It runs when the window is shown and again after each
 * download completes. Show must run first because it sets updateFile and downloadPath, which the
 * download and install handlers use.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using TorneTor.Common.Config;
using DesktopClient.Tray.Windows.Dialog;
using TorneTor.Model.Update;
using TorneTor.Rest.Clients;
using TorneTor.Resources;
using Localization = TorneTor.Localization;

namespace DesktopClient.Tray.Windows.Update
{
	public partial class UpdateWindow : Window, IUpdateWindow
	{
		private const string UPDATE_FILENAME = "DesktopClientUpdate.exe";
		private readonly CultureInfo defaultCulture = new CultureInfo("en-US");
		private UpdateLink updateFile;
		private string downloadPath;

		public UpdateWindow()
		{
			InitializeComponent();
		}

		public void Show(UpdateInfo update)
		{
			var localizedUpdate = update.GetLocalizedUpdate(CultureInfo.CurrentUICulture, defaultCulture);
			updateFile = Environment.Is64BitOperatingSystem ? localizedUpdate.X64 : localizedUpdate.X86;

			title.Content = string.Format(Localization.Messages.UpdateAvailable, Assets.ApplicationName, update.Version);
			releaseNotes.Text = localizedUpdate.ReleaseNotes;

			// The file name is fixed, so a file left by an earlier run is found here and checked
			// against the current update's hash.
			downloadPath = Path.Combine(Constants.LocalDataPath, UPDATE_FILENAME);

			UpdateWindowState();
			base.Show();
			Activate();
		}

		private void UpdateWindowState()
		{
			if (File.Exists(downloadPath))
			{
				if (IsChecksumValid(downloadPath, updateFile.Sha512))
				{
					SetUpdateReady();
				}
				else
				{
					// A file whose hash does not match, for example from an interrupted download
					// or an older version, is deleted so it can be downloaded again.
					File.Delete(downloadPath);
					SetUpdateAvailable();
				}
			}
			else
			{
				SetUpdateAvailable();
			}
		}

		private void SetUpdateReady()
		{
			downloadProgress.Value = 100;
			downloadProgress.Visibility = Visibility.Visible;
			downloadProgress.IsEnabled = false;

			installButton.Visibility = Visibility.Visible;

			downloadButton.IsEnabled = false;
			cancelButton.IsEnabled = true;
		}

		private void SetUpdateAvailable()
		{
			downloadProgress.IsEnabled = false;
			downloadProgress.Visibility = Visibility.Hidden;

			installButton.Visibility = Visibility.Hidden;

			downloadButton.IsEnabled = true;
			cancelButton.IsEnabled = true;
		}

		private static bool IsChecksumValid(string updateFile, string expectedSha)
		{
			using (var sha512Hash = SHA512.Create())
			{
				using (FileStream stream = File.OpenRead(updateFile))
				{
					// BitConverter produces dash-separated hex pairs such as "0A-FF"; removing the
					// dashes gives a continuous hex string, and the comparison ignores case so
					// upper- and lowercase expected hashes both match.
					string actualSha = BitConverter.ToString(sha512Hash.ComputeHash(stream)).Replace("-", string.Empty);
					return expectedSha.Equals(actualSha, StringComparison.InvariantCultureIgnoreCase);
				}
			}
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void DownloadButton_Click(object sender, RoutedEventArgs e)
		{
			// Cancel stays disabled during the download; UpdateWindowState enables it again when
			// the download completes.
			cancelButton.IsEnabled = false;
			downloadButton.IsEnabled = false;
			downloadProgress.Visibility = Visibility.Visible;

			var client = new UpdateDownloadWebClient();
			client.DownloadProgressChanged += Client_DownloadProgressChanged;
			client.DownloadFileCompleted += Client_DownloadFileCompleted;
			client.DownloadFileAsync(new Uri(updateFile.Url), downloadPath);
		}

		private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// Progress updates are marshalled through the Dispatcher before they touch the
			// progress bar.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				double bytesIn = double.Parse(e.BytesReceived.ToString());
				double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
				// An unknown total size (zero or negative) leaves the bar unchanged instead of
				// dividing by it.
				if (totalBytes <= 0)
				{
					return;
				}
				// For example, 2500 of 10000 bytes gives 25, which is truncated to a whole
				// percent.
				double percentage = bytesIn / totalBytes * 100;
				downloadProgress.Value = int.Parse(Math.Truncate(percentage).ToString());
			}));
		}

		private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// Runs whether the download succeeded, failed or was cancelled; a missing or partial
			// file fails the check and the window returns to the available state.
			this.Dispatcher.BeginInvoke(new Action(UpdateWindowState));
		}

		private void InstallButton_Click(object sender, RoutedEventArgs args)
		{
			try
			{
				Process.Start(downloadPath);
				Application.Current.Shutdown();
			}
			catch (System.ComponentModel.Win32Exception e) when (e.ErrorCode == -2147467259)
			{
				Close();

				Notification notification = new Notification();
				notification.ShowNotification(Localization.Messages.UpdateBlockedTitle,
					Localization.Messages.UpdateBlockedMessage);
			}
			catch (UnauthorizedAccessException)
			{
				// Without permission to start the file, its folder is opened instead and the
				// application still shuts down.
				Process.Start(Path.GetDirectoryName(downloadPath));
				Application.Current.Shutdown();
			}
		}
	}
}
