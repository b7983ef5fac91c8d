/*
 * A dialog for viewing, creating, changing and deleting one external link for a file. Loading,
 * creating, updating and deleting each run on a BackgroundWorker, and the window is disabled while
 * each runs. Results come back on completion handlers, which either show the link and its access
 * settings or turn a server error into a message. When the server rejects the link settings, the
 * error's JSON body is read into the settings-response types below. The dialog then guides the
 * user to the mandatory password or expiry date, showing password rules through the localization
 * helper. Subclasses supply the icon, fetch, create and delete operations, the no-link text and
 * whether download limits apply.
 */
using TorneTor;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Rest;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.Link;
using TorneTor.Rest.Exceptions;
using DesktopClient.Tray.Utils;
using DesktopClient.Tray.Windows.Tray;
using log4net;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopClient.Tray.Windows.Link
{
    public abstract partial class LinkDialog : Window, INotifyPropertyChanged
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LinkDialog));

        /// <summary>
        /// Text shown in the download-limit box when the link has no maximum, while its checkbox
        /// stays unticked.
        /// </summary>
        private const string DEFAULT_DOWNLOAD_LIMIT = "1";

        protected readonly LinkResource linkResource;
        protected readonly string userId;

        /// <summary>
        /// Used for the balloon messages raised by input validation and by the copy, share and
        /// create actions.
        /// </summary>
        private TrayIcon trayIcon;

        #region Data Properties

        private TorneTor.Rest.Clients.Link.Link _linkInfo;
        /// <summary>
        /// The link currently shown, or null when there is none or after an error. HasLink and
        /// HasNoLink are derived from it, so the setter raises change notifications for both
        /// whenever it is assigned.
        /// </summary>
        private TorneTor.Rest.Clients.Link.Link LinkInfo
        {
            get => _linkInfo;
            set
            {
                _linkInfo = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasLink)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoLink)));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public bool HasLink
        {
            get => LinkInfo != null;
        }

        public bool HasNoLink
        {
            get => !HasLink;
        }

        public string DefaultRowHeight
        {
            get => "40";
        }

        /// <summary>
        /// Gives "40" when the subclass allows download limits and "0" otherwise. No change
        /// notification is raised for it, so it is read as it stands each time.
        /// </summary>
        public string DownloadLimitRowHeight 
        {
            get => CanLimitDownloads ? DefaultRowHeight : "0"; 
        }
        #endregion Data Properties

        protected abstract Icon GetIcon(string filepath);
        protected abstract TorneTor.Rest.Clients.Link.Link CreateExternalLink(LinkAccessControl linkAccessControl);
        protected abstract TorneTor.Rest.Clients.Link.Link GetExternalLink();
        protected abstract void DeleteLink(string id);
        protected abstract string GetNoExternalLinkText();
        protected abstract bool CanLimitDownloads { get; }

        /// <summary>
        /// Disables the window and does not start loading. InitLinkData starts the load, and its
        /// completion re-enables the window.
        /// </summary>
        public LinkDialog(TrayIcon trayIcon, LinkResource linkResource, string userId, string name, string filepath)
        {
            InitializeComponent();
            SetBusy(true);

            this.userId = userId;
            this.linkResource = linkResource;
            this.trayIcon = trayIcon;

            icon.Source = GetImageSource(filepath);
            document.Content = name;

            // Keeps the expiry picker from showing days before now. ValidateUserInputs separately
            // rejects any past date that is still selected.
            expiryDateValue.DisplayDateStart = DateTime.Now;
        }

        /// <summary>
        /// Fetches the current link off the UI thread through the subclass's GetExternalLink.
        /// OnLinkDataLoaded then shows the result or the error and re-enables the window.
        /// </summary>
        protected void InitLinkData()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += LoadLinkData;
            worker.RunWorkerCompleted += OnLinkDataLoaded;
            worker.RunWorkerAsync();
        }

        #region Asynchcronous Operations

        /// <summary>
        /// Any exception from the subclass's GetIcon or from the conversion falls back to the
        /// bundled default file image, so a missing or unreadable file still gets an icon.
        /// </summary>
        private ImageSource GetImageSource(string filepath)
        {
            try
            {
                return ImageUtils.ToImageSource(GetIcon(filepath));
            }
            catch
            {
                return ImageUtils.GetResourceByName("file_default.png");
            }
        }

        /// <summary>
        /// Completion handler shared by the initial load and by CreateButton_Click. Because the
        /// worker was started from the UI thread, it runs there and can touch controls. A null
        /// result means no link exists, and SetLink shows the subclass's no-link text.
        /// </summary>
        private void OnLinkDataLoaded(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                SetError(e.Error);
            }
            else
            {
                SetLink(e.Result as TorneTor.Rest.Clients.Link.Link);
            }
            SetBusy(false);
        }
        #endregion Asynchronous Operations

        #region Event Handlers
        /// <summary>
        /// Switches the link text between a clickable, underlined URL with a tooltip and the plain
        /// no-link text. Only when a link exists is the access-control section refilled from the
        /// server's settings.
        /// </summary>
        private void SetLink(TorneTor.Rest.Clients.Link.Link linkInfo)
        {
            LinkInfo = linkInfo;
            if (LinkInfo != null)
            {
                linkValue.Text = LinkInfo.Web;
                linkValue.ToolTip = LinkInfo.Web;

                AddHandCursorToLink();
                linkValue.TextDecorations = TextDecorations.Underline;

                UpdateAccessControl(LinkInfo.AccessControl);
            }
            else
            {
                linkValue.Text = GetNoExternalLinkText();
                linkValue.ToolTip = null;

                RemoveHandCursorFromLink();
                linkValue.TextDecorations = null;
            }
        }

        /// <summary>
        /// A failure to set the cursor is logged rather than thrown, so the link still shows
        /// without the hand cursor.
        /// </summary>
        private void AddHandCursorToLink()
        {
            try
            {
                linkValue.Cursor = System.Windows.Input.Cursors.Hand;
            }
            catch (ArgumentException ex)
            {
                logger.Error("Unable to set Hand cursor to link value.", ex);
            }
        }

        private void RemoveHandCursorFromLink()
        {
            try
            {
                linkValue.Cursor = null;
            }
            catch (ArgumentException)
            {
                logger.Info("Unable to remove Hand cursor from link value.");
            }
        }

        /// <summary>
        /// Maps the error type to a message shown in place of the link. Forbidden responses with
        /// code 322 go to HandleLinkConstraintViolation and return early, leaving the link state
        /// and input fields as they are so the user can correct them and retry. Every other path
        /// clears the link and hides the access-control section and the create button.
        /// </summary>
        private void SetError(Exception error)
        {
            if (error is NotConnectedException)
            {
                linkValue.Text = Messages.InternetConnectionRequired;
            }
            else if (error is BadRequestException)
            {
                linkValue.Text = Messages.InsufficientPrivileges;
            }
            else if(error is ForbiddenException forbiddenError)
            {
                if(forbiddenError.ErrorResponse?.Code == 322)
                {
                    HandleLinkConstraintViolation(forbiddenError.ErrorResponse);
                    return;
                }
                else
                {
                    linkValue.Text = Messages.UnexpectedError;
                }
            }
            else
            {
                linkValue.Text = Messages.UnexpectedError;
            }

            linkValue.ToolTip = null;
            linkValue.Cursor = null;
            LinkInfo = null;
            linkValue.TextDecorations = null;
            accessControl.Visibility = Visibility.Collapsed;
            createButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// GetData reads the error's payload as the settings response. With no payload, only a
        /// warning is logged and a generic balloon is shown. Each mandatory field is handled in
        /// turn. Only "password" and "expiry-date" are acted on, and other names are skipped.
        /// </summary>
        private void HandleLinkConstraintViolation(DefaultErrorResponse errorResponse)
        {
            LinkSettingsErrorResponse linkSettingsErrorResponse = errorResponse.GetData<LinkSettingsErrorResponse>();
            if (linkSettingsErrorResponse == null)
            {
                logger.Warn("Cannot create or update public link. Link constraint violation. No reason was provided.");
                Notifications.ShowErrorBalloonTip?.Invoke("Unable to determine settings violation. Please contact support.");
                return;
            }

            foreach (var missingField in linkSettingsErrorResponse.MandatoryFields)
            {
                switch(missingField)
                {
                    case "password":
                        HandlePasswordIsMandatory(linkSettingsErrorResponse.PasswordRequirements);
                        break;
                    case "expiry-date":
                        HandleExpiryDateIsMandatory();
                        break;
                }
            }
        }

        /// <summary>
        /// The checks run in order, and only the first failing one shows a balloon: empty password,
        /// then too short, then missing character classes. Each failing case ticks the password
        /// checkbox so the field is in use. A MinLength of 0 means no length rule. For example,
        /// with MinLength 8, "abc" reports the too-short message with 8, even if character classes
        /// are also missing. A password that passes all checks produces no message.
        /// </summary>
        private void HandlePasswordIsMandatory(LinkSettingsPasswordResponse passwordRequirements)
        {
            string currentPassword = passwordValue.Password;

            if (string.IsNullOrWhiteSpace(currentPassword))
            {
                Notifications.ShowInfoBalloonTip?.Invoke(Messages.LinkConstraintViolationNoPassword);
                passwordCheckbox.IsChecked = true;
            }
            else if (passwordRequirements.MinLength != 0 && currentPassword.Length < passwordRequirements.MinLength)
            {
                Notifications.ShowInfoBalloonTip?.Invoke(string.Format(Messages.LinkConstraintViolationPasswordTooShort, passwordRequirements.MinLength));
                passwordCheckbox.IsChecked = true;
            }
            else if(!MeetsPasswordCharacterRequirements(currentPassword, passwordRequirements.RequiredCharacters, out var failedRequirements))
            {
                Notifications.ShowInfoBalloonTip?.Invoke(string.Format(Messages.LinkConstraintViolationPasswordRequirement, LinkPasswordRequirementLocalization.GetLocalizedRequirements(failedRequirements)));
                passwordCheckbox.IsChecked = true;
            }
        }

        /// <summary>
        /// Returns true only when every known requirement is met. Unknown requirement names are
        /// ignored and never fail. An empty requirement list passes with no failures. For example,
        /// with ["uppercase","digit"] and "abc1", only "uppercase" fails, so the result is false
        /// with ["uppercase"].
        /// </summary>
        private bool MeetsPasswordCharacterRequirements(string currentPassword, string[] requirements, out string[] failedRequirements)
        {
            if(requirements.Length == 0)
            {
                failedRequirements = Array.Empty<string>();
                return true;
            }

            var failedRequirementsCollector = new System.Collections.Generic.List<string>();
            foreach (var requirement in requirements)
            {
                switch (requirement)
                {
                    case "uppercase":
                        if (!currentPassword.ContainsAnyUpperCase())
                        {
                            failedRequirementsCollector.Add("uppercase");
                        }
                        break;
                    case "lowercase":
                        if (!currentPassword.ContainsAnyLowerCase())
                        {
                            failedRequirementsCollector.Add("lowercase");
                        }
                        break;
                    case "special":
                        if (!currentPassword.ContainsAnySpecialCharacter())
                        {
                            failedRequirementsCollector.Add("special");
                        }
                        break;
                    case "digit":
                        if (!currentPassword.ContainsAnyDigit())
                        {
                            failedRequirementsCollector.Add("digit");
                        }
                        break;
                }
            }

            failedRequirements = failedRequirementsCollector.ToArray();
            return failedRequirementsCollector.Count == 0;
        }

        /// <summary>
        /// Acts only when no date is picked. An already chosen date is left to ValidateUserInputs.
        /// </summary>
        private void HandleExpiryDateIsMandatory()
        {
            if (!expiryDateValue.SelectedDate.HasValue)
            {
                Notifications.ShowInfoBalloonTip?.Invoke(Messages.LinkConstraintViolationNoExpiryDate);
                expiryDateCheckbox.IsChecked = true;
            }
        }

        /// <summary>
        /// Copies the server's settings into the controls. When no maximum is set, the limit box
        /// still shows DEFAULT_DOWNLOAD_LIMIT, so ticking the box later starts from 1.
        /// </summary>
        private void UpdateAccessControl(LinkAccessControl linkAccessControl)
        {
            if (!string.IsNullOrEmpty(linkAccessControl.Password))
            {
                passwordCheckbox.IsChecked = true;
                passwordValue.Password = linkAccessControl.Password;
            }
            else
            {
                passwordCheckbox.IsChecked = false;
            }

            if (linkAccessControl.ExpiryDate.HasValue)
            {
                expiryDateCheckbox.IsChecked = true;
                expiryDateValue.SelectedDate = linkAccessControl.ExpiryDate;
            }
            else
            {
                expiryDateCheckbox.IsChecked = false;
            }

            downloadsDisabledCheckbox.IsChecked = linkAccessControl.ViewOnly;

            downloadLimitCheckbox.IsChecked = linkAccessControl.MaxDownloads.HasValue;
            downloadLimitValue.Text = linkAccessControl.MaxDownloads?.ToString() ?? DEFAULT_DOWNLOAD_LIMIT;
        }

        /// <summary>
        /// Returns null after an error balloon when the inputs are invalid, and callers treat null
        /// as "do nothing".
        /// </summary>
        private LinkAccessControl GetNewAccessControl()
        {
            if (!ValidateUserInputs())
            {
                trayIcon.ShowErrorBalloonTip(Messages.InputFieldInvalidData);
                return null;
            }

            // The parse result is ignored here because ValidateUserInputs has already required a
            // positive number whenever the limit checkbox is ticked. When it is unticked, the
            // parsed value is not used.
            int.TryParse(downloadLimitValue.Text, out int downloadLimit);

            // Unticked options become null or false. The expiry is stored as 23:59:59 local time
            // on the chosen day, so the link stays valid for the whole of that day.
            return new LinkAccessControl
            {
                Password = passwordCheckbox.IsChecked.GetValueOrDefault(false) ? passwordValue.Password : null,
                MaxDownloads = downloadLimitCheckbox.IsChecked.GetValueOrDefault(false) ? (int?)downloadLimit : null,
                ViewOnly = downloadsDisabledCheckbox.IsChecked.GetValueOrDefault(false),
                ExpiryDate = expiryDateCheckbox.IsChecked.GetValueOrDefault(false) ?
                    new DateTime(expiryDateValue.SelectedDate.Value.Year, expiryDateValue.SelectedDate.Value.Month, expiryDateValue.SelectedDate.Value.Day, 23, 59, 59, DateTimeKind.Local) :
                    (DateTime?)null,
            };
        }

        /// <summary>
        /// Only ticked options are checked. A download limit must parse to an integer above zero,
        /// so "0", "-3" and "abc" are rejected. A ticked password must not be blank. A ticked
        /// expiry must have a date no earlier than today, and today itself is accepted.
        /// </summary>
        private bool ValidateUserInputs()
        {
            if (downloadLimitCheckbox.IsChecked.GetValueOrDefault(false))
            {
                if (!int.TryParse(downloadLimitValue.Text, out int downloadLimit) || downloadLimit <= 0)
                {
                    return false;
                }
            }

            if (passwordCheckbox.IsChecked.GetValueOrDefault(false))
            {
                if (string.IsNullOrWhiteSpace(passwordValue.Password))
                {
                    return false;
                }
            }

            // Any exception while reading the expiry picker counts as invalid input rather than
            // escaping to the button handler.
            try
            {
                if (expiryDateCheckbox.IsChecked.GetValueOrDefault(false))
                {
                    if (!expiryDateValue.SelectedDate.HasValue || expiryDateValue.SelectedDate < DateTime.Now.Date)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Disabling the whole window blocks every control and button while a background operation
        /// is running.
        /// </summary>
        private void SetBusy(bool busy)
        {
            this.IsEnabled = !busy;
        }
        #endregion Event Handlers

        #region ButtonActions

        /// <summary>
        /// Any clipboard failure, including one while reading LinkInfo, ends up as the "not copied"
        /// balloon.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Clipboard.SetDataObject(LinkInfo.Web);
                trayIcon.ShowInfoBalloonTip(Messages.LinkCopiedToClipboard, null);
            }
            catch
            {
                trayIcon.ShowErrorBalloonTip(Messages.LinkNotCopied);
            }
        }

        /// <summary>
        /// Opens the default mail handler with the link as the message body. If no handler can
        /// start, the share button is disabled for the rest of the dialog's life and the user is
        /// told.
        /// </summary>
        private void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasLink)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("mailto:?body=" + LinkInfo.Web) { UseShellExecute = true });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    shareButton.IsEnabled = false;
                    trayIcon.ShowErrorBalloonTip(Messages.CannotStartMailClient);
                }
            }
        }

        /// <summary>
        /// Only absolute http or https URLs are opened, so the server-supplied text is not launched
        /// as an arbitrary command or file.
        /// </summary>
        private void linkValue_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (HasLink)
            {
                if (Uri.TryCreate(LinkInfo.Web, UriKind.Absolute, out Uri linkUri) && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(LinkInfo.Web);
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The window is disabled before the confirmation box and re-enabled only if the user
        /// answers No. On Yes, the subclass's DeleteLink runs in the background and the dialog
        /// closes when the worker completes.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasLink)
            {
                SetBusy(true);
                if (MessageBox.Show(this, Messages.DeleteExternalLinkDescription, Messages.DeleteExternalLinkTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += DeleteExternalLink;
                    worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
                    {
                        Close();
                    };
                    worker.RunWorkerAsync();
                }
                else
                {
                    SetBusy(false);//user cancelled the operation
                }
            }
        }

        /// <summary>
        /// A null from GetNewAccessControl means validation failed and a balloon has already been
        /// shown. Otherwise, creation reuses OnLinkDataLoaded, so the new link or the error is
        /// shown and the window is re-enabled.
        /// </summary>
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            var linkAccessControl = GetNewAccessControl();
            if (linkAccessControl != null)
            {
                SetBusy(true);
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += CreateExternalLink;
                worker.RunWorkerCompleted += OnLinkDataLoaded;
                worker.RunWorkerAsync(linkAccessControl);
            }
        }

        /// <summary>
        /// Does nothing when there is no link. When the built settings are not equal to the current
        /// ones by the != operator, they are sent through linkResource.UpdateLink. On success the
        /// dialog closes. On error, SetError shows the message and the window is re-enabled so the
        /// user can adjust and retry. If nothing differs, the dialog simply closes.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasLink)
            {
                var linkAccessControl = GetNewAccessControl();
                if (linkAccessControl != null)
                {
                    if (linkAccessControl != LinkInfo.AccessControl)
                    {
                        SetBusy(true);
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork += UpdateExternalLink;
                        worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
                        {
                            if (args.Error != null)
                            {
                                SetError(args.Error);
                                SetBusy(false);
                                return;
                            }
                            Close();
                        };
                        worker.RunWorkerAsync(linkAccessControl);
                    }
                    else
                    {
                        Close();
                    }
                }
            }
        }

        #endregion ButtonActions

        #region BackgroundTasks
        /// <summary>
        /// The methods in this region run on the worker thread. They read LinkInfo, which was set
        /// on the UI thread before the worker started, and any exception they throw reaches the
        /// completion handler as args.Error.
        /// </summary>
        private void DeleteExternalLink(object sender, DoWorkEventArgs e)
        {
            DeleteLink(LinkInfo.Id);
        }

        private void UpdateExternalLink(object sender, DoWorkEventArgs e)
        {
            linkResource.UpdateLink(userId, LinkInfo.Id, e.Argument as LinkAccessControl);
        }

        /// <summary>
        /// Passes the worker argument to the subclass's create overload, and its result becomes the
        /// worker result that OnLinkDataLoaded displays.
        /// </summary>
        protected void CreateExternalLink(object sender, DoWorkEventArgs e)
        {
            e.Result = CreateExternalLink(e.Argument as LinkAccessControl);
        }

        protected void LoadLinkData(object sender, DoWorkEventArgs e)
        {
            e.Result = GetExternalLink();
        }
        #endregion BackgroundTasks
    }

    /// <summary>
    /// Turns the requirement names returned by the server into a localized, comma-separated list
    /// for the password balloon.
    /// </summary>
    public static class LinkPasswordRequirementLocalization
    {
        /// <summary>
        /// Built once when the type is first used, from the localized Messages strings, with keys
        /// matching the requirement names checked in MeetsPasswordCharacterRequirements.
        /// </summary>
        private readonly static System.Collections.Generic.Dictionary<string, string> _localizedRequirements = new System.Collections.Generic.Dictionary<string, string>()
        {
            { "uppercase", Messages.LinkPasswordRequirementUpperCase },
            { "lowercase", Messages.LinkPasswordRequirementLowerCase },
            { "digit", Messages.LinkPasswordRequirementDigit },
            { "special", Messages.LinkPasswordRequirementSpecial }
        };

        /// <summary>
        /// Unknown names are dropped rather than shown as raw text. For example, ["digit","foo"]
        /// gives only the digit message. When nothing is left, the fixed text "None" is returned.
        /// </summary>
        public static string GetLocalizedRequirements(string[] requirements)
        {
            var localizedRequirements = requirements
                .Select(o => _localizedRequirements.TryGetValue(o, out var localizedRequirement) ? localizedRequirement : null)
                .Where(o => o != null)
                .ToArray();

            if (localizedRequirements.Length == 0)
            {
                return "None";
            }
            else
            {
                return string.Join(", ", localizedRequirements);
            }
        }
    }

    /// <summary>
    /// Body of a link-settings violation. It lists the mandatory fields by their JSON names and,
    /// for a password, the rules it must meet.
    /// </summary>
    public class LinkSettingsErrorResponse
    {
        [JsonProperty("mandatory-fields")]
        public string[] MandatoryFields
        {
            get; set;
        }

        [JsonProperty("password")]
        public LinkSettingsPasswordResponse PasswordRequirements 
        {
            get; set;
        }
    }

    /// <summary>
    /// Password rules from the server. A MinLength of 0 is treated by the dialog as no minimum, and
    /// RequiredCharacters holds names such as "uppercase" or "digit".
    /// </summary>
    public class LinkSettingsPasswordResponse
    {
        [JsonProperty("min-length")]
        public int MinLength
        {
            get; set;
        }

        [JsonProperty("required-characters")]
        public string[] RequiredCharacters
        {
            get; set;
        }
    }
}
