/*
 * Builds one launcher tile as a vertical stack: a rounded thumbnail area carrying overlay bars for
 * running state, autostart and update progress, followed by the program name and a licence line.
 * The constructor builds every control before applying the ProgramInfo, because UpdateProgramInfo
 * writes into those controls. The status setters only switch overlay visibility and text, while
 * ToggleAdvancedInfo controls the name, licence and autostart visibility and stores the flag that
 * UpdateProgramInfo reads again later. The thumbnail image comes from ThumbnailImageProvider,
 * whose download callback can run off the UI thread, so SetBackground re-posts itself to the
 * panel's dispatcher.
 */
using Factory.Base;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Utils;

namespace Module.Frontend.Launcher
{
    public class ProgramPanel : StackPanel
    {
        /// <summary>
        /// Taken from the first ProgramInfo and never changed; UpdateProgramInfo does not touch it,
        /// and thumbnail file names are built from it.
        /// </summary>
        public readonly int ProgramId;
        /// <summary>
        /// The constructor does not set this, so it holds the enum's default value until
        /// SetUpdateStatus is first called.
        /// </summary>
        public ProgramUpdateStatus UpdateStatus { get; private set; }
        public ProgramRunningStatus RunningStatus { get; private set; }
        public bool ShowName { get; set; }

        /// <summary>
        /// Hosts the background image and all three overlays, which share its single grid cell.
        /// </summary>
        private Grid _thumbnailPanel;
        private Grid _downloadPanel;
        private TextBlock _downloadText;
        private StackPanel _runningPanel;
        private TextBlock _runningText;
        private StackPanel _autorunPanel;
        private TextBlock _programName;
        private TextBlock _licenceStatus;

        /// <summary>
        /// Width of the thumbnail and its mask; with the 336 height this gives a 25:14 image area.
        /// </summary>
        public const int PanelWidth = 600;
        public const int PanelHeight = 468;
        public const int PanelMargin = 32;
        /// <summary>
        /// Last value passed to ToggleAdvancedInfo, false until it is called; UpdateProgramInfo
        /// uses it to decide the autostart bar.
        /// </summary>
        private bool _showAdvancedInfo = false;
        /// <summary>
        /// Set at the end of UpdateProgramInfo; ToggleAdvancedInfo reads its Autostart flag.
        /// </summary>
        private ProgramInfo _programInfo;

        private const string MissingLicenceInfoText = "No licence information available";
        /// <summary>
        /// Order matters: InitInterface must run first because UpdateProgramInfo assigns text to
        /// controls it creates. A null programInfo throws on its first use.
        /// </summary>
        public ProgramPanel(ProgramInfo programInfo)
        {
            ProgramId = programInfo.Id;
            RunningStatus = ProgramRunningStatus.NotRunning;
            InitInterface();
            UpdateProgramInfo(programInfo);
        }

        private void InitInterface()
        {
            Orientation = Orientation.Vertical;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;

            // Height of the image area; the name and licence lines add to the tile's height below
            // it.
            int thumbnailHeight = 336;

            // Create a rounded, cropped thumbnail icon
            Border maskBorder = new Border()
            {
                Width = PanelWidth,
                Height = thumbnailHeight,
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(20),
            };

            // masked image
            _thumbnailPanel = new Grid()
            {
                Width = PanelWidth,
                Height = thumbnailHeight,
                OpacityMask = new VisualBrush(maskBorder),
            };
            // Added first, so the thumbnail sits above the name and licence in the vertical stack.
            Children.Add(_thumbnailPanel);

            // Running icon
            _runningPanel = new StackPanel()
            {
                Height = 64,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)),
                Visibility = Visibility.Hidden,
            };
            _thumbnailPanel.Children.Add(_runningPanel);

            // Running text
            _runningText = new TextBlock()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontSize = 40,
                Foreground = new SolidColorBrush(Colors.White),
            };
            _runningPanel.Children.Add(_runningText);

            // Autorun icon
            _autorunPanel = new StackPanel()
            {
                Height = 64,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)),
                Visibility = Visibility.Hidden,
            };
            _thumbnailPanel.Children.Add(_autorunPanel);

            // Autostart text
            TextBlock autostartText = new TextBlock()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontSize = 40,
                Foreground = new SolidColorBrush(Colors.White),
                Text = "Auto Start"
            };
            _autorunPanel.Children.Add(autostartText);

            // Downloading panel
            _downloadPanel = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                Visibility = Visibility.Hidden,
            };
            _thumbnailPanel.Children.Add(_downloadPanel);

            // Download Text
            _downloadText = new TextBlock()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontSize = 20,
                Foreground = new SolidColorBrush(Colors.White),
            };
            _downloadPanel.Children.Add(_downloadText);

            // Application name
            _programName = new TextBlock()
            {
                Margin = new Thickness(0, 20,0,0),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontSize = 40,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
            };
            Children.Add(_programName);

            // Licence Status text
            _licenceStatus = new TextBlock()
            {
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontSize = 24,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
            };
            Children.Add(_licenceStatus);

        }

        /// <summary>
        /// Called from the provider callbacks. When called off the UI thread, it posts itself to
        /// the dispatcher asynchronously and returns, so the brush is only ever set on the owning
        /// thread. The images from the providers are frozen, which lets them cross threads.
        /// </summary>
        private void SetBackground(BitmapImage backgroundImage)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { SetBackground(backgroundImage); }));
                return;
            }
            // An ImageBrush stretches to fill by default, so the picture is scaled to 600 by 336
            // whatever its aspect ratio, and the opacity mask then rounds its corners.
            _thumbnailPanel.Background = new ImageBrush(backgroundImage);
        }

        /// <summary>
        /// NotRunning only hides the bar; the last text stays until the next launching or running status.
        /// </summary>
        public void SetRunningStatus(ProgramRunningStatus status)
        {
            // The property is recorded even for values the switch does not list, and those values
            // change nothing on screen.
            RunningStatus = status;
            switch (status)
            {
                case ProgramRunningStatus.NotRunning:
                    _runningPanel.Visibility = Visibility.Hidden;
                    break;
                // ProgramRunning is shown as launching, while Running and ThirdPartyProgramRunning
                // share the running text.
                case ProgramRunningStatus.ProgramRunning:
                    _runningText.Text = "Launching ...";
                    _runningPanel.Visibility = Visibility.Visible;
                    break;
                case ProgramRunningStatus.ThirdPartyProgramRunning:
                case ProgramRunningStatus.Running:
                    _runningText.Text = "Running ...";
                    _runningPanel.Visibility = Visibility.Visible;
                    break;
            }

        }
        /// <summary>
        /// The name shows if either isVisible or ShowName is true. The licence line needs
        /// isVisible, and the autostart bar needs isVisible and Autostart. For example, isVisible
        /// false with ShowName true shows the name, hides the licence and collapses the bar. Hidden
        /// keeps the licence line's space in the stack, so the tile height stays the same.
        /// </summary>
        public void ToggleAdvancedInfo(bool isVisible)
        {
            _programName.Visibility = isVisible || ShowName ? Visibility.Visible :  Visibility.Hidden;
            _licenceStatus.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
            _autorunPanel.Visibility = isVisible && _programInfo.Autostart ? Visibility.Visible : Visibility.Collapsed;
            _showAdvancedInfo = isVisible;
        }

        /// <summary>
        /// progressInfo is shown only for Updating; other states set fixed text or clear it.
        /// </summary>
        public void SetUpdateStatus(ProgramUpdateStatus status, string progressInfo = "")
        {
            UpdateStatus = status;
            switch (status)
            {
                // Idle hides the cover, so only Updating, Pending and Failure are visible.
                case ProgramUpdateStatus.Idle:
                    _downloadPanel.Visibility = Visibility.Hidden;
                    _downloadText.Text = "";
                    break;
                // progressInfo is shown as given; the default empty string leaves a dark cover
                // with no text.
                case ProgramUpdateStatus.Updating:
                    _downloadPanel.Visibility = Visibility.Visible;
                    _downloadText.Text = progressInfo;
                    break;
                // Statuses not listed here only update the property, and the cover keeps its last
                // state.
                case ProgramUpdateStatus.Pending:
                    _downloadPanel.Visibility = Visibility.Visible;
                    _downloadText.Text = "Waiting ...";
                    break;
                case ProgramUpdateStatus.Failure:
                    _downloadPanel.Visibility = Visibility.Visible;
                    _downloadText.Text = "Error, corrupted packages";
                    break;
            }
        }
        public void UpdateProgramInfo(ProgramInfo programInfo)
        {
            // Update the visibility first, before applying the text, because otherwise
            // the information gets resized to our maximum width, forcing an update later.  
            _autorunPanel.Visibility = _showAdvancedInfo && programInfo.Autostart ? Visibility.Visible : Visibility.Collapsed;

            // Name visibility is not re-evaluated here; it keeps whatever ToggleAdvancedInfo last
            // set.
            _programName.Text = programInfo.Name;
            UpdateLicenceInfoText(programInfo.LicenceInfo);
            // Stored last, so the autostart bar above was decided from the new Autostart flag, and
            // later toggles read the same object.
            _programInfo = programInfo;
        }

        /// <summary>
        /// A null LicenceInfo, Undefined and unknown values all show the same missing text.
        /// NoLicencePool shows an empty line.
        /// </summary>
        private void UpdateLicenceInfoText(LicenceInfo licenceInfo)
        {
            // Starts empty, so each += below gives just that status text.
            string licenceStatusString = "";
            if (licenceInfo == null)
            {
                licenceStatusString = MissingLicenceInfoText;
            }
            else
            {
                switch (licenceInfo.LicenceStatus)
                {
                    case LicenceStatusEnum.Ok:
                        // The expiration date is formatted as two-digit day, two-digit month and
                        // four-digit year, separated by dashes.
                        licenceStatusString += string.Format("Licence valid until {0:dd-MM-yyyy}", licenceInfo.ConvertedExpirationDateTime);
                        break;
                    case LicenceStatusEnum.Temporary:
                        licenceStatusString += "Temporary Licence";
                        break;
                    case LicenceStatusEnum.LicenceExpired:
                        licenceStatusString += "Licence Expired";
                        break;
                    case LicenceStatusEnum.LicenceRevoked:
                        licenceStatusString += "Licence Revoked";
                        break;
                    case LicenceStatusEnum.NoLicence:
                        licenceStatusString += "No Licence";
                        break;
                    case LicenceStatusEnum.NoLicencePool:
                        licenceStatusString = "";
                        break;
                    case LicenceStatusEnum.Undefined:
                        licenceStatusString = MissingLicenceInfoText;
                        break;
                    default:
                        licenceStatusString = MissingLicenceInfoText;
                        break;
                }
            }

            // Always overwrites the previous text, including with an empty string for
            // NoLicencePool.
            _licenceStatus.Text = licenceStatusString;
        }

        /// <summary>
        /// The thumbnail is keyed by ProgramId, not programInfo.Id. SetBackground can run twice:
        /// first synchronously with the cached file or the default texture, then again after a
        /// successful download.
        /// </summary>
        public void UpdateTileBackground(ProgramInfo programInfo) { 
           ThumbnailImageProvider.GetThumbnail(ProgramId, programInfo.ThumbnailUrl, SetBackground);
        }
    }
}
