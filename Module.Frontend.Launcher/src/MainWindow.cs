/*
 * Builds the launcher's main WPF window entirely in code. It has a scaled bottom menu bar with
 * identity fields, buttons and connection status, a canvas holding a scrollable grid of program
 * tiles, a log box that can be shown or hidden, and a single-slot modal layer. Outside callers
 * push state in through public setters and On...Changed handlers, most of which re-post themselves
 * to the dispatcher when called off the UI thread. The window raises its Request events when the
 * user asks to start a program, restart the client or shut down. Skin JSON places the tile area
 * and switches advanced info, while program lists create, update and drop tiles before
 * UpdateAppGrid rebuilds the layout. Window placement is read from user settings when the handle
 * is created and written back when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZenvoNor.Logging;
using Utils;
using Utils.Logging;
using Factory.Base;
using Module.Frontend.Launcher.Properties;

namespace Module.Frontend.Launcher
{
    /// <summary>
    /// InitInterface, called from the constructor, creates every widget field, so these fields are
    /// set for the rest of the window's life and later methods use them without null checks.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Carries the id of the tile the user clicked. StartProgram marks that tile as running
        /// before raising the event.
        /// </summary>
        public event Action<int> RequestProgramStart;
        public event Action RequestClientRestart;
        /// <summary>
        /// Raised only after the user confirms in the Shutdown modal. The button stays hidden until
        /// SetShutdownEnabled(true) is called.
        /// </summary>
        public event Action RequestDeviceShutdown;
        public event Action RequestDeviceGroupShutdown;

        /// <summary>
        /// Kept only until the first ContentRendered, which sets it and then drops the reference.
        /// </summary>
        private AtrManualResetEvent _readyEvent;
        /// <summary>
        /// Multiplier for most sizes, margins and font sizes, so the layout follows the primary
        /// screen. It stays 1.0 until InitInterface computes it.
        /// </summary>
        private float _uiRenderFactor = 1.0f;
        /// <summary>
        /// Read once in InitInterface. Nothing in this class reads SystemParameters again, so a
        /// later resolution change does not resize the layout.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;

        /// <summary>
        /// Shown in the status column of the menu bar. CheckVCRedistInstall also uses it as the
        /// click target for its prompt.
        /// </summary>
        private TextBlock _warningText;
        private TextBlock _versionText;
        private TextBlock _windowsIdText;
        private TextBlock _hardwareIdText;
        private Button _shutdownButton;
        private Button _shutdownGroupButton;
        /// <summary>
        /// Switched between TexturePool icons: connecting at start, then connected or disconnected
        /// on each SetConnectionStatus.
        /// </summary>
        private Image _connectionIco;
        private TextBlock _connectionText;

        /// <summary>
        /// Root content of the window. The log box and the modal screen are shown and hidden by
        /// adding them to its children and removing them.
        /// </summary>
        private Grid _mainPanel;
        /// <summary>
        /// Hosts the scroll viewer at an absolute position worked out from the skin's
        /// ApplicationsArea fractions.
        /// </summary>
        private Canvas _appCanvas;
        private ScrollViewer _appGridScrollViewer;
        private Grid _appGrid;

        /// <summary>
        /// Holds the logo, IDs, buttons and status. Hiding advanced info collapses it, and that
        /// gives its space back to the app canvas.
        /// </summary>
        private DockPanel _menuBar;
        private RichTextBox _logBox;
        /// <summary>
        /// The single paragraph in the log document. Each log line is appended to it as one Run.
        /// </summary>
        private Paragraph _logsParagraph = new Paragraph();
        private readonly FlowDocument _logDocument = new FlowDocument();

        /// <summary>
        /// HTML copy of each log line, used only by the F2 dump. It is kept apart from the
        /// paragraph because the paragraph is cleared all at once while this list is trimmed one
        /// entry at a time.
        /// </summary>
        private readonly List<string> _logHtmlEntries = new List<string>();

        /// <summary>
        /// Colors for the four levels, used by the LogLevel overload of Log. Anything logged by
        /// color alone skips this table.
        /// </summary>
        private readonly Dictionary<LogLevel, Color> _logColors =
            new Dictionary<LogLevel, Color>()
            {
                {LogLevel.Error, Colors.Red},
                {LogLevel.Warning, Colors.Orange},
                {LogLevel.Info, Colors.White},
                {LogLevel.Debug, Colors.Gray},
            };

        /// <summary>
        /// Shared cap for the on-screen run count and the HTML entry list, applied in different
        /// ways in Log.
        /// </summary>
        private const int MaxLogs = 5000;
        /// <summary>
        /// Full-window layer that dims everything behind a modal. It is built once, and it is in
        /// _mainPanel's children only while a modal is open, which is how ShowModalContent tells
        /// whether one is open.
        /// </summary>
        private Grid _modalScreen;
        /// <summary>
        /// Band centered inside _modalScreen. Its only child is the content of the current modal.
        /// </summary>
        private Grid _modalPanel;
        /// <summary>
        /// Set only by the catch in LoadLastWindowSettings and read on the first render.
        /// </summary>
        private bool _configError;

        /// <summary>
        /// Starts as a new instance so that OnSkinConfigChanged always has a previous skin to
        /// compare background and advanced-info values against.
        /// </summary>
        private SkinConfig _skinConfig = new SkinConfig();
        /// <summary>
        /// Tiles in display order. UpdateAppGrid places them by their index in this list, and
        /// status updates find them here by ProgramId.
        /// </summary>
        private readonly List<ProgramPanel> _programPanels = new List<ProgramPanel>();
        /// <summary>
        /// Starts true to match the menu bar, which InitInterface leaves visible.
        /// </summary>
        private bool _showAdvancedInfo = true;

        /// <summary>
        /// Window placement is not applied here. It is applied in OnSourceInitialized, once the
        /// window handle exists.
        /// </summary>
        public MainWindow(AtrManualResetEvent readyEvent)
        {
            // Must come before InitInterface, which reads TexturePool.Logo and
            // TexturePool.ConnectingIco while building the menu bar.
            TexturePool.Init();

            InitInterface();

            // Keyboard shortcuts are handled at window level: Escape, F1, F2 and F3.
            KeyDown += MainWindow_KeyDown;

            // The constructor runs on the window's own thread, so this setter writes the text
            // directly instead of posting it.
            SetWindowsId(Environment.MachineName);

            _readyEvent = readyEvent;
            // The ready event fires only once, on the first render, and is then cleared so later
            // renders never set it again. The config-error message waits until now so the modal
            // can actually be shown.
            ContentRendered += (s, e) =>
            {
                _readyEvent.Set();
                _readyEvent = null;

                if (_configError)
                {
                    ShowMessage("Local configuration file corrupted, the launcher will restart with default settings.", RestartClient);
                }
            };

            // Runs after InitInterface because it may write to _warningText.
            CheckVCRedistInstall();
        }

        /// <summary>
        /// Escape closes the window, which saves the settings through OnClosing. F1 shows or hides
        /// the log box, F2 writes the HTML log to disk, and F3 shows or hides advanced info. Other
        /// keys pass through untouched.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
            else if (e.Key == Key.F1)
            {
                ToggleLogs();
            }
            else if (e.Key == Key.F2)
            {
                // Save logs
                e.Handled = true;

                // Any file-system failure is caught and written to the log, so it never leaves the
                // key handler.
                try
                {
                    if (!Directory.Exists("Logs"))
                    {
                        Directory.CreateDirectory("Logs");
                    }

                    // Hour and minute fields keep the file name free of ':', which is not allowed
                    // in Windows paths. The name is relative to the current working directory.
                    string filename = $@"Logs/{DateTime.Now:yyyy-M-d HH.mm.ss.fff}.html";
                    // A style block comes first so the whole dump uses a black background and a
                    // small sans-serif font. Each entry then brings its own colored span.
                    string html = "<style>* { font-family:Arial, Helvetica, sans-serif; font-size: 12px; background: #000; }</style>\n";

                    // Lines are joined into one string in memory. There can be at most MaxLogs
                    // entries.
                    foreach (string htmlLine in _logHtmlEntries)
                    {
                        html += htmlLine + "\n";
                    }

                    // Overwrites a file with the same name. The milliseconds in the name make two
                    // dumps with the same name unlikely.
                    File.WriteAllText(filename, html);

                    Logger.Log(LogLevel.Info, $"Log file dumped");
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the stack.
                    Logger.Log(LogLevel.Error, $"Could not dump logs", ex.Message);
                }
            }
            else if (e.Key == Key.F3)
            {
                ToggleAdvancedInfo();
            }
        }

        /// <summary>
        /// Any exception thrown while reading Settings.Default ends up in the catch below,
        /// including one from a damaged settings file.
        /// </summary>
        private void LoadLastWindowSettings()
        {
            try
            {
                // Full screen takes priority: when it is set, the Maximized flag and the saved
                // bounds are ignored.
                if (Settings.Default.FullScreen)
                {
                    ResizeMode = ResizeMode.NoResize;
                    WindowStyle = WindowStyle.None;
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    ResizeMode = ResizeMode.CanResize;
                    WindowStyle = WindowStyle.SingleBorderWindow;

                    // Saved bounds are applied only for a normal window. A maximized one keeps
                    // them stored for the next time it is restored.
                    if (Settings.Default.Maximized)
                    {
                        WindowState = WindowState.Maximized;
                    }
                    else
                    {
                        WindowState = WindowState.Normal;

                        Left = Settings.Default.Left;
                        Top = Settings.Default.Top;
                        Width = Settings.Default.Width;
                        Height = Settings.Default.Height;
                    }
                }
            }
            catch (Exception e)
            {
                // Assumes the failure is a ConfigurationErrorsException wrapped in InnerException.
                // The corrupt user settings file is deleted, and the window falls back to full
                // screen.
                File.Delete(((System.Configuration.ConfigurationErrorsException)e.InnerException).Filename);

                ResizeMode = ResizeMode.NoResize;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                // Read on the first ContentRendered to tell the user and restart the client.
                _configError = true;
            }
        }

        /// <summary>
        /// Called from OnClosing. It writes the same keys LoadLastWindowSettings reads, so the next
        /// start reopens in the same mode and position.
        /// </summary>
        private void SaveWindowSettings()
        {
            // Full screen is inferred from the borderless style, which matches how
            // LoadLastWindowSettings and the settings toggle set it.
            Settings.Default.FullScreen = WindowStyle == WindowStyle.None;
            Settings.Default.Maximized = WindowState == WindowState.Maximized;

            // Bounds are saved only in the normal state, so a maximized window keeps the last
            // restored size for later.
            if (WindowState == WindowState.Normal)
            {
                Settings.Default.Left = Left;
                Settings.Default.Top = Top;
                Settings.Default.Width = Width;
                Settings.Default.Height = Height;
            }

            // Writes the settings to disk. Without this call the values set above would last only
            // as long as the process.
            Settings.Default.Save();
        }

        /// <summary>
        /// Builds the whole visual tree once. All sizes come from the primary screen at startup,
        /// and landscape or portrait is chosen by comparing width with height. A square screen is
        /// not wider than it is tall, so it takes the portrait branch.
        /// </summary>
        private void InitInterface()
        {
            Title = "Belsavan Launcher";
            _screenWidth = (int)SystemParameters.PrimaryScreenWidth;
            // SystemParameters gives the size in device-independent units. The casts drop any
            // fraction.
            _screenHeight = (int)SystemParameters.PrimaryScreenHeight;

            // Scale factor relative to a 2160-pixel short side, so layouts sized for that
            // resolution shrink or grow with the screen. Example: 1920x1080 landscape gives 1080 /
            // 2160 = 0.5, so a 664x532 tile becomes 332x266.
            _uiRenderFactor = _screenWidth > _screenHeight
                ? _screenHeight / 2160f
                : _screenWidth / 2160f;

            ResourceDictionary resourceDictionary = new ResourceDictionary();
            // The dictionary is loaded from beside the executable (siteoforigin), not from
            // embedded resources, so the file must ship next to the launcher.
            resourceDictionary.Source = new Uri("pack://siteoforigin:,,,/resources/ResourceDictionary.xaml", UriKind.RelativeOrAbsolute);
            // Merged into Application.Current.Resources, so its resources are available to the
            // whole application, not only this window.
            Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);

            _mainPanel = new Grid();
            // Suppresses the window-bounce feedback WPF gives when a touch pan hits the end of the
            // scroll range.
            _mainPanel.ManipulationBoundaryFeedback += (s, e) => { e.Handled = true; };
            // A plain gray fill until a skin supplies a background image through SetBackground.
            _mainPanel.Background = new SolidColorBrush(Color.FromRgb(0x4D, 0x4D, 0x4D));
            Content = _mainPanel;

            // The menu bar docks at the bottom. The app canvas is added last and takes the rest of
            // the height.
            DockPanel mainDockPanel = new DockPanel();
            _mainPanel.Children.Add(mainDockPanel);

            // Built once and reused for every modal. Its Z-index is lower than the log box's, so
            // the log box is drawn above it when both are shown.
            _modalScreen = new Grid();
            _modalScreen.HorizontalAlignment = HorizontalAlignment.Stretch;
            _modalScreen.VerticalAlignment = VerticalAlignment.Stretch;
            // Alpha 127 is about half opacity, so the window shows through dimmed behind the
            // modal.
            _modalScreen.Background = new SolidColorBrush(Color.FromArgb(127, 0, 0, 0));

            _modalPanel = new Grid();
            _modalPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            _modalPanel.VerticalAlignment = VerticalAlignment.Center;
            _modalPanel.Background = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
            _modalScreen.Children.Add(_modalPanel);

            float boxHeight = 400f * _uiRenderFactor;
            Image logoImage = new Image();
            logoImage.Source = TexturePool.Logo;
            logoImage.Stretch = Stretch.Uniform;
            logoImage.Height = boxHeight * 0.5;
            // The left margin is 160 scaled. Top and bottom are 20% and 10% of boxHeight. At
            // factor 0.5 boxHeight is 200, so the logo is 100 high with margins of 80 left, 40 top
            // and 20 bottom.
            logoImage.Margin = new Thickness(160 * _uiRenderFactor, boxHeight * 0.2, 0, boxHeight * 0.1);

            TextBlock logoText = new TextBlock();
            logoText.Margin = new Thickness(160 * _uiRenderFactor, 0, 0, 0);
            logoText.TextAlignment = TextAlignment.Left;
            logoText.FontSize = 38 * _uiRenderFactor;
            logoText.Foreground = new SolidColorBrush(Colors.White);
            logoText.Text = "www.launcher-vendor.example";

            DockPanel windowsIdDock = new DockPanel();
            windowsIdDock.HorizontalAlignment = HorizontalAlignment.Stretch;
            windowsIdDock.Margin = new Thickness(0, boxHeight * 0.2, 0, 0);

            // A fixed-width label so the value starts at the same place as in the Device ID row
            // below.
            TextBlock windowsIdText = new TextBlock();
            windowsIdText.Width = 300 * _uiRenderFactor;
            windowsIdText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            windowsIdText.TextAlignment = TextAlignment.Left;
            windowsIdText.FontSize = 38 * _uiRenderFactor;
            windowsIdText.FontStyle = FontStyles.Italic;
            windowsIdText.Text = "Windows ID:";
            DockPanel.SetDock(windowsIdText, Dock.Left);
            windowsIdDock.Children.Add(windowsIdText);

            // Filled by SetWindowsId. As the last child of the DockPanel it fills the remaining
            // width whatever its Dock value.
            _windowsIdText = new TextBlock();
            _windowsIdText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            _windowsIdText.TextAlignment = TextAlignment.Left;
            _windowsIdText.FontSize = 38 * _uiRenderFactor;
            _windowsIdText.FontWeight = FontWeights.Bold;
            DockPanel.SetDock(_windowsIdText, Dock.Right);
            windowsIdDock.Children.Add(_windowsIdText);

            DockPanel hardwareIdDock = new DockPanel();
            hardwareIdDock.HorizontalAlignment = HorizontalAlignment.Stretch;

            TextBlock hardwareIdText = new TextBlock();
            hardwareIdText.Width = 300 * _uiRenderFactor;
            hardwareIdText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            hardwareIdText.TextAlignment = TextAlignment.Left;
            hardwareIdText.FontSize = 38 * _uiRenderFactor;
            hardwareIdText.FontStyle = FontStyles.Italic;
            hardwareIdText.Text = "Device ID:";
            DockPanel.SetDock(hardwareIdText, Dock.Left);
            hardwareIdDock.Children.Add(hardwareIdText);

            // Stays empty until a caller passes a value to SetHardwareId.
            _hardwareIdText = new TextBlock();
            _hardwareIdText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            _hardwareIdText.TextAlignment = TextAlignment.Left;
            _hardwareIdText.FontSize = 38 * _uiRenderFactor;
            _hardwareIdText.FontWeight = FontWeights.Bold;
            DockPanel.SetDock(_hardwareIdText, Dock.Right);
            hardwareIdDock.Children.Add(_hardwareIdText);

            // Four equal columns, one per button. The two shutdown buttons start collapsed, so
            // their columns start out empty.
            Grid buttonsPanel = new Grid();
            buttonsPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            buttonsPanel.Margin = new Thickness(0, boxHeight * 0.2, 0, 0);
            buttonsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            buttonsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            buttonsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            buttonsPanel.ColumnDefinitions.Add(new ColumnDefinition());

            Button settingsButton = new Button();
            settingsButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The width of 280 applies before scaling. The LayoutTransform shrinks the button and
            // its text together, so at factor 0.5 it lays out 140 wide.
            settingsButton.Width = 280;
            settingsButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            settingsButton.Content = "Settings";
            settingsButton.Click += (s, e) =>
            {
                ShowSettingsMenu();
            };
            Grid.SetColumn(settingsButton, 0);
            buttonsPanel.Children.Add(settingsButton);

            Button quitButton = new Button();
            quitButton.HorizontalAlignment = HorizontalAlignment.Left;
            quitButton.Width = 280;
            quitButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            quitButton.Content = "Quit";
            quitButton.Click += (s, e) =>
            {
                // The Quit button asks for confirmation first. Escape closes without asking.
                ShowConfirmationRequest("Exit Launcher?", () => Close());
            };
            Grid.SetColumn(quitButton, 1);
            buttonsPanel.Children.Add(quitButton);

            _shutdownButton = new Button();
            _shutdownButton.HorizontalAlignment = HorizontalAlignment.Left;
            _shutdownButton.Width = 280;
            _shutdownButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            _shutdownButton.Visibility = Visibility.Collapsed;
            _shutdownButton.Content = "Shutdown";
            _shutdownButton.Click += (s, e) =>
            {
                // Ok in the modal calls ShutdownDevice, which raises RequestDeviceShutdown. Cancel
                // does nothing else.
                ShowConfirmationRequest("Shutdown device?", () => ShutdownDevice());
            };
            Grid.SetColumn(_shutdownButton, 2);
            buttonsPanel.Children.Add(_shutdownButton);

            _shutdownGroupButton = new Button();
            _shutdownGroupButton.HorizontalAlignment = HorizontalAlignment.Left;
            _shutdownGroupButton.Width = 280;
            _shutdownGroupButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            _shutdownGroupButton.Visibility = Visibility.Collapsed;
            _shutdownGroupButton.Content = "Shutdown All";
            _shutdownGroupButton.Click += (s, e) =>
            {
                ShowConfirmationRequest("Shutdown all devices?", () => ShutdownDeviceGroup());
            };
            Grid.SetColumn(_shutdownGroupButton, 3);
            buttonsPanel.Children.Add(_shutdownGroupButton);

            // Empty until SetWarningMessage writes to it, either from a caller or from
            // CheckVCRedistInstall.
            _warningText = new TextBlock();
            _warningText.Margin = new Thickness(0, 10 * _uiRenderFactor, 10 * _uiRenderFactor, 0);
            _warningText.VerticalAlignment = VerticalAlignment.Top;
            _warningText.HorizontalAlignment = HorizontalAlignment.Left;
            // The same pink that SetConnectionStatus uses for unreachable status text.
            _warningText.Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xB0, 0xA5));
            _warningText.TextAlignment = TextAlignment.Center;
            _warningText.FontSize = 40 * _uiRenderFactor;

            StackPanel connectionStatusPanel = new StackPanel();
            connectionStatusPanel.Height = 64 * _uiRenderFactor;
            connectionStatusPanel.HorizontalAlignment = HorizontalAlignment.Left;
            connectionStatusPanel.VerticalAlignment = VerticalAlignment.Center;
            connectionStatusPanel.Orientation = Orientation.Horizontal;

            // Starts with the connecting icon. The first SetConnectionStatus replaces it.
            _connectionIco = new Image();
            _connectionIco.Source = TexturePool.ConnectingIco;
            connectionStatusPanel.Children.Add(_connectionIco);

            _connectionText = new TextBlock();
            _connectionText.Margin = new Thickness(10 * _uiRenderFactor, 0, 0, 0);
            _connectionText.VerticalAlignment = VerticalAlignment.Center;
            _connectionText.TextAlignment = TextAlignment.Left;
            _connectionText.FontSize = 38 * _uiRenderFactor;
            _connectionText.Foreground = new SolidColorBrush(Color.FromRgb(0xCF, 0xDC, 0xE5));
            _connectionText.Text = "Connecting ...";
            connectionStatusPanel.Children.Add(_connectionText);

            // Filled by SetVersionNumber and pinned to the bottom right of the status column.
            _versionText = new TextBlock();
            _versionText.Margin = new Thickness(0, 0, 10 * _uiRenderFactor, 10 * _uiRenderFactor);
            _versionText.VerticalAlignment = VerticalAlignment.Bottom;
            _versionText.HorizontalAlignment = HorizontalAlignment.Right;
            _versionText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            _versionText.TextAlignment = TextAlignment.Right;
            _versionText.FontSize = 40 * _uiRenderFactor;

            // The menu bar is one box high in landscape and two stacked boxes high in portrait.
            if (_screenWidth > _screenHeight)
            {
                // Landscape mode
                _menuBar = new DockPanel();
                _menuBar.Height = boxHeight;
                _menuBar.HorizontalAlignment = HorizontalAlignment.Stretch;
                _menuBar.VerticalAlignment = VerticalAlignment.Bottom;
                DockPanel.SetDock(_menuBar, Dock.Bottom);
                _menuBar.Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x0F, 0x0F));
                _menuBar.LastChildFill = true;
                mainDockPanel.Children.Add(_menuBar);

                // The logo goes on the left and a fixed-width status column on the right.
                // centerPanel is added last, so it fills the space between them.
                StackPanel leftPanel = new StackPanel();
                DockPanel.SetDock(leftPanel, Dock.Left);
                _menuBar.Children.Add(leftPanel);

                Grid rightPanel = new Grid();
                rightPanel.Width = 450 * _uiRenderFactor;
                DockPanel.SetDock(rightPanel, Dock.Right);
                _menuBar.Children.Add(rightPanel);

                Grid centerPanel = new Grid();
                _menuBar.Children.Add(centerPanel);

                StackPanel innerPanel = new StackPanel();
                innerPanel.HorizontalAlignment = HorizontalAlignment.Center;
                // 1600 units at factor 1, centered in whatever width the logo and status columns
                // leave.
                innerPanel.Width = 1600 * _uiRenderFactor;
                centerPanel.Children.Add(innerPanel);

                leftPanel.Children.Add(logoImage);
                leftPanel.Children.Add(logoText);

                innerPanel.Children.Add(windowsIdDock);
                innerPanel.Children.Add(hardwareIdDock);
                innerPanel.Children.Add(buttonsPanel);

                // All three share one Grid cell and are kept apart only by their alignment:
                // warning at the top, status centered, version at the bottom.
                rightPanel.Children.Add(_warningText);
                rightPanel.Children.Add(connectionStatusPanel);
                rightPanel.Children.Add(_versionText);
            }
            else
            {
                // Portrait mode
                _menuBar = new DockPanel();
                _menuBar.Height = 2 * boxHeight;
                _menuBar.HorizontalAlignment = HorizontalAlignment.Stretch;
                _menuBar.VerticalAlignment = VerticalAlignment.Bottom;
                DockPanel.SetDock(_menuBar, Dock.Bottom);
                _menuBar.Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x0F, 0x0F));
                _menuBar.LastChildFill = true;
                mainDockPanel.Children.Add(_menuBar);

                // The IDs and buttons sit in the top row. The logo and status go in bottomPanel
                // below it.
                Grid topPanel = new Grid();
                topPanel.Height = boxHeight;
                DockPanel.SetDock(topPanel, Dock.Top);
                _menuBar.Children.Add(topPanel);

                StackPanel innerPanel = new StackPanel();
                innerPanel.HorizontalAlignment = HorizontalAlignment.Center;
                // In portrait the ID and button block takes 80% of the screen width instead of a
                // scaled fixed width.
                innerPanel.Width = 0.8 * _screenWidth;
                topPanel.Children.Add(innerPanel);

                DockPanel bottomPanel = new DockPanel();
                DockPanel.SetDock(bottomPanel, Dock.Bottom);
                _menuBar.Children.Add(bottomPanel);

                StackPanel leftPanel = new StackPanel();
                DockPanel.SetDock(leftPanel, Dock.Left);
                bottomPanel.Children.Add(leftPanel);

                Grid rightPanel = new Grid();
                rightPanel.Width = 450 * _uiRenderFactor;
                DockPanel.SetDock(rightPanel, Dock.Right);
                bottomPanel.Children.Add(rightPanel);

                Grid centerPanel = new Grid();
                // As the last child of bottomPanel this grid fills the rest of the row whatever
                // its Dock value. In portrait it stays empty.
                DockPanel.SetDock(centerPanel, Dock.Right);
                bottomPanel.Children.Add(centerPanel);

                leftPanel.Children.Add(logoImage);
                leftPanel.Children.Add(logoText);

                innerPanel.Children.Add(windowsIdDock);
                innerPanel.Children.Add(hardwareIdDock);
                innerPanel.Children.Add(buttonsPanel);

                rightPanel.Children.Add(_warningText);
                rightPanel.Children.Add(connectionStatusPanel);
                rightPanel.Children.Add(_versionText);
            }

            // The canvas takes whatever space the bottom menu bar leaves. The scroll viewer inside
            // it is positioned by hand in UpdateAppCanvas.
            _appCanvas = new Canvas();
            DockPanel.SetDock(_appCanvas, Dock.Top);
            // Added after the menu bar, so the DockPanel's default LastChildFill gives it the
            // remaining space.
            mainDockPanel.Children.Add(_appCanvas);

            _appGridScrollViewer = new ScrollViewer();
            _appGridScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _appGridScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            DockPanel.SetDock(_appGridScrollViewer, Dock.Top);
            _appCanvas.Children.Add(_appGridScrollViewer);

            // Holds the tiles. Its row and column definitions are thrown away and rebuilt on each
            // UpdateAppGrid.
            _appGrid = new Grid();
            // The grid lays itself out again whenever its size changes, because the column or row
            // count depends on the viewer's actual size.
            _appGrid.SizeChanged += (s, e) => UpdateAppGrid();
            _appGridScrollViewer.Content = _appGrid;

            // Places the scroll viewer again whenever the free space changes, for example on a
            // window resize or when the menu bar collapses.
            _appCanvas.SizeChanged += (s, e) => UpdateAppCanvas();

            // Created once and kept while hidden, so lines logged while it is off screen are there
            // when F1 shows it.
            _logBox = new RichTextBox();
            // Half the primary screen height, taken once at startup.
            _logBox.Height = _screenHeight / 2;
            _logBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            _logBox.VerticalAlignment = VerticalAlignment.Bottom;
            // Z-index 10 keeps the log box above the other content in _mainPanel while it is
            // shown.
            _logBox.SetValue(Panel.ZIndexProperty, 10);
            _logBox.Background = new SolidColorBrush(Colors.Black);
            _logBox.AcceptsReturn = true;
            _logBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _logBox.IsReadOnly = true;
            _logBox.Document = _logDocument;
            // Scrolls to the newest line each time the box is shown again, since ToggleLogs
            // removes it and adds it back.
            _logBox.Loaded += (s, e) => _logBox.ScrollToEnd();
            // The paragraph is added once. Log only appends runs to it or clears it.
            _logBox.Document.Blocks.Add(_logsParagraph);
        }

        /// <summary>
        /// Called from the constructor once the widgets exist. It runs only at startup, so a
        /// runtime installed later is not detected until the next launch.
        /// </summary>
        private void CheckVCRedistInstall()
        {
            // Checks for C++ runtime version 14.30 or later. When it is missing, the warning text
            // opens a download prompt.
            if (!VCRedistCheck.IsVersionInstalled(14, 30))
            {
                SetWarningMessage($"VC++ redist missing\nclick here", null);
                // Attached once, and only when the runtime is missing. It stays attached for the
                // rest of the window's life.
                _warningText.MouseLeftButtonUp += (s, e) =>
                {
                    ShowConfirmationRequest("Visual Studio 2022 C++ redistributables\n\nPlease execute the installer that will be downloaded and follow the instructions.", () =>
                    {
                        // Runs only after the user presses Ok. The address is handed to the shell
                        // so the default handler can open it.
                        Process.Start("https://aka.ms/vs/17/release/vc_redist.x64.exe");
                    });
                };
            }
        }

        /// <summary>
        /// Showing the box adds it as the last child of _mainPanel. With Z-index 10 it is drawn
        /// over the app area, the menu bar and any open modal.
        /// </summary>
        private void ToggleLogs()
        {
            if (_mainPanel.Children.Contains(_logBox))
            {
                _mainPanel.Children.Remove(_logBox);
            }
            else
            {
                _mainPanel.Children.Add(_logBox);
            }
        }

        /// <summary>
        /// Shows the menu bar and tells each existing tile to show its extra details. Tiles created
        /// later read _showAdvancedInfo in OnProgramsConfigChanged.
        /// </summary>
        private void ShowAdvancedInfo()
        {
            _menuBar.Visibility = Visibility.Visible;

            foreach (ProgramPanel programPanel in _programPanels)
            {
                programPanel.ToggleAdvancedInfo(true);
            }

            _showAdvancedInfo = true;
        }

        private void HideAdvancedInfo()
        {
            _menuBar.Visibility = Visibility.Collapsed;

            foreach (ProgramPanel programPanel in _programPanels)
            {
                programPanel.ToggleAdvancedInfo(false);
            }

            _showAdvancedInfo = false;
        }

        /// <summary>
        /// Bound to F3. A later skin that changes ShowAdvancedInfo overrides the manual choice.
        /// </summary>
        private void ToggleAdvancedInfo()
        {
            if (_showAdvancedInfo)
            {
                HideAdvancedInfo();
            }
            else
            {
                ShowAdvancedInfo();
            }
        }

        /// <summary>
        /// A null image leaves the current background unchanged.
        /// </summary>
        private void SetBackground(BitmapImage backgroundImage)
        {
            // Used as the callback for BackgroundImageProvider. The null check runs before any
            // thread hop.
            if (backgroundImage == null)
            {
                return;
            }

            // Re-posts itself to the dispatcher when the image arrives on another thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { SetBackground(backgroundImage); }));
                return;
            }

            // UniformToFill covers the whole panel and crops the edges of the image instead of
            // leaving bars.
            ImageBrush backgroundBrush = new ImageBrush(backgroundImage);
            backgroundBrush.Stretch = Stretch.UniformToFill;
            _mainPanel.Background = backgroundBrush;
        }

        /// <summary>
        /// Off the UI thread the call is queued with BeginInvoke and returns at once. The text
        /// changes later, in the order the calls were made.
        /// </summary>
        public void SetVersionNumber(string version)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { SetVersionNumber(version); }));
                return;
            }

            _versionText.Text = version;
        }

        public void SetWindowsId(string windowsId)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { SetWindowsId(windowsId); }));
                return;
            }

            _windowsIdText.Text = windowsId;
        }

        public void SetHardwareId(string hardwareId)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { SetHardwareId(hardwareId); }));
                return;
            }

            _hardwareIdText.Text = hardwareId;
        }

        /// <summary>
        /// Only changes visibility. Its grid column stays in place whether the button is shown or
        /// not.
        /// </summary>
        public void SetShutdownEnabled(bool shutdownEnabled)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { SetShutdownEnabled(shutdownEnabled); }));
                return;
            }
            
            _shutdownButton.Visibility = shutdownEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
        
        public void SetShutdownGroupEnabled(bool shutdownGroupEnabled)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { SetShutdownGroupEnabled(shutdownGroupEnabled); }));
                return;
            }
            
            _shutdownGroupButton.Visibility = shutdownGroupEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Unlike the other setters, this does not marshal to the UI thread, so it must be called
        /// on it.
        /// </summary>
        public void SetWarningMessage(string warning, Action onClick = null)
        {
            _warningText.Text = warning;
        }

        public void SetMainTask(string name)
        {
        }

        /// <summary>
        /// Reachable shows the connected icon with green text. Otherwise it shows the disconnected
        /// icon with the pink also used for warnings.
        /// </summary>
        public void SetConnectionStatus(bool reachable, string status)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    SetConnectionStatus(reachable, status);
                }));
                return;
            }

            // A new brush is made on each call rather than editing the current one.
            _connectionIco.Source = reachable ? TexturePool.ConnectedIco : TexturePool.DisconnectedIco;
            _connectionText.Foreground =
                new SolidColorBrush(
                    (reachable
                    ? Color.FromRgb(0xC1, 0xF2, 0xA3)
                    : Color.FromRgb(0xF2, 0xB0, 0xA5)));

            _connectionText.Text = status;
        }

        public void SetSubTask(string name)
        {
        }

        /// <summary>
        /// Takes the skin as a JSON string. The steps run in this order: parse, fetch a new
        /// background, switch advanced info, store the skin, apply it to the tiles, then lay out
        /// again.
        /// </summary>
        public void OnSkinConfigChanged(string config)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { OnSkinConfigChanged(config); }));
                return;
            }

            // A null config is ignored and the current skin stays in effect.
            if (config == null) return;

            SkinConfig skinConfig = null;

            try
            {
                // On a parse failure the error goes to this window's log and the method returns
                // before any state changes.
                skinConfig = JsonSerialization.ParseJsonString<SkinConfig>(config);

            }
            catch (Exception e)
            {
                Log(DateTime.Now, e.Message, LogLevel.Error);
                return;
            }
            
            // The background is fetched only when it changes and is non-empty, so an empty value
            // keeps the current background. SetBackground may be called back off the UI thread and
            // marshals itself.
            if (!string.IsNullOrEmpty(skinConfig.Background) && skinConfig.Background != _skinConfig.Background)
            {
                // SetBackground is passed as the callback that receives the loaded image. The old
                // background stays until that callback runs.
                BackgroundImageProvider.GetBackground(skinConfig.Background, SetBackground);
            }

            // Advanced info is switched only when the skin's value changes, so a manual F3 toggle
            // lasts until the skin changes that value.
            if (skinConfig.ShowAdvancedInfo != _skinConfig.ShowAdvancedInfo)
            {
                if (skinConfig.ShowAdvancedInfo)
                {
                    ShowAdvancedInfo();
                }
                else
                {
                    HideAdvancedInfo();
                }
            }

            // Replaced only after parsing succeeds, so a bad config keeps the previous skin in
            // place.
            _skinConfig = skinConfig;

            // Existing panels and the applications area take the new skin now, not on the next
            // resize.
            foreach (ProgramPanel programPanel in _programPanels)
            {
                programPanel.ShowName = _skinConfig.ShowName;
                programPanel.ToggleAdvancedInfo(_showAdvancedInfo);
            }
            // Both run here because a skin change can move the area or change its orientation even
            // when no size changes, so no SizeChanged event would fire.
            UpdateAppCanvas();
            UpdateAppGrid();
        }

        /// <summary>
        /// Syncs the tiles with the given list by program Id. New ids get a panel added to the end
        /// of the list, known ids are updated in place, and ids no longer listed are dropped.
        /// </summary>
        public void OnProgramsConfigChanged(List<ProgramInfo> programs)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { OnProgramsConfigChanged(programs); }));
                return;
            }

            // Add a panel for each program not already created
            foreach (ProgramInfo program in programs)
            {
                // A linear search for each program. If the list holds the same Id twice, the
                // second entry updates the panel made for the first.
                ProgramPanel programPanel = _programPanels.Find(p => p.ProgramId == program.Id);

                if (programPanel == null)
                {
                    programPanel = new ProgramPanel(program);

                    // New panels take the scale, name visibility and advanced-info state in effect
                    // now. Existing panels only get UpdateProgramInfo.
                    programPanel.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
                    // PanelMargin is scaled here because a Margin lies outside the LayoutTransform
                    // and does not shrink with it.
                    programPanel.Margin = new Thickness(ProgramPanel.PanelMargin * _uiRenderFactor);
                    programPanel.ShowName = _skinConfig.ShowName;
                    // The lambda captures this panel instance, so each tile starts its own
                    // program.
                    programPanel.MouseUp += (e, s) =>
                    {
                        // A tile starts its program only when it is idle and not updating. Every
                        // other state ignores the click.
                        if (programPanel.RunningStatus == ProgramRunningStatus.NotRunning &&
                            programPanel.UpdateStatus == ProgramUpdateStatus.Idle)
                        {
                            StartProgram(programPanel.ProgramId);
                        }
                    };

                    // Sets the tile image from the program info. Later lists only call
                    // UpdateProgramInfo on existing panels.
                    programPanel.UpdateTileBackground(program);
                    programPanel.ToggleAdvancedInfo(_showAdvancedInfo);
                    _programPanels.Add(programPanel);
                }
                else
                {
                    programPanel.UpdateProgramInfo(program);
                }
            }

            // Remove programs no longer in the list
            _programPanels.RemoveAll(panel => !programs.Exists(program => program.Id == panel.ProgramId));

            // Dropped panels leave the screen here because the rebuild clears all children. Status
            // updates for their ids then find nothing in the list and are ignored.
            UpdateAppGrid();
        }

        /// <summary>
        /// Reads the ApplicationsArea of the current skin. Before the first layout the canvas
        /// measures 0x0, so the viewer gets zero size until SizeChanged calls this again.
        /// </summary>
        private void UpdateAppCanvas()
        {
            // ApplicationsArea holds fractions of the canvas. Example: X = 0.1 on a 1920-wide
            // canvas puts the viewer at 192.
            Canvas.SetLeft(_appGridScrollViewer, _skinConfig.ApplicationsArea.X * _appCanvas.ActualWidth);
            Canvas.SetTop(_appGridScrollViewer, _skinConfig.ApplicationsArea.Y * _appCanvas.ActualHeight);
            _appGridScrollViewer.Width = _skinConfig.ApplicationsArea.W * _appCanvas.ActualWidth;
            _appGridScrollViewer.Height = _skinConfig.ApplicationsArea.H * _appCanvas.ActualHeight;
        }

        private void UpdateAppGrid()
        {
            // The grid is rebuilt from scratch on every call, so panels dropped from
            // _programPanels disappear and the others are placed again in list order.
            _appGrid.Children.Clear();
            _appGrid.RowDefinitions.Clear();
            _appGrid.ColumnDefinitions.Clear();

            // Tile cell size in whole pixels after scaling. At factor 0.75 it is 498 by 399, with
            // the casts dropping the fractions.
            int tileWidth = (int)(664 * _uiRenderFactor);
            int tileHeight = (int)(532 * _uiRenderFactor);

            // Vertical mode uses fixed-height rows and as many columns as fit across, and scrolls
            // up and down. Horizontal mode uses fixed-width columns and as many rows as fit down,
            // and scrolls sideways.
            if (_skinConfig.ApplicationsArea.Orientation == AreaOrientation.Vertical)
            {
                // At least one column even when the viewer is narrower than one tile or not yet
                // measured (ActualWidth 0), so the division below never divides by zero.
                int columns = Math.Max(1, (int)_appGridScrollViewer.ActualWidth / tileWidth);
                // Ceiling division of panel count by columns. Example: 7 panels in 3 columns gives
                // 1 + 6 / 3 = 3 rows. With no panels it gives 1 + (-1) / 3 = 1 row, because
                // integer division rounds toward zero.
                int rows = 1 + (_programPanels.Count - 1) / columns;

                for (int r = 0; r < rows; r++)
                {
                    RowDefinition row = new RowDefinition();
                    row.Height = new GridLength(tileHeight);
                    _appGrid.RowDefinitions.Add(row);
                }

                for (int c = 0; c < columns; c++)
                {
                    // Columns without a width are star-sized, so they share the viewer width
                    // equally and the tiles spread across it.
                    _appGrid.ColumnDefinitions.Add(new ColumnDefinition());
                }

                for (int p = 0; p < _programPanels.Count; p++)
                {
                    ProgramPanel panel = _programPanels[p];
                    // Vertical layout fills row by row. Example: with 3 columns, panel 4 goes to
                    // row 1, column 1.
                    Grid.SetRow(panel, p / columns);
                    Grid.SetColumn(panel, p % columns);
                    _appGrid.Children.Add(panel);
                }

                // Limits touch panning to the direction the grid grows in.
                _appGridScrollViewer.PanningMode = PanningMode.VerticalOnly;
            }
            else
            {
                // At least one row even when the viewer is shorter than one tile or not yet
                // measured, which keeps the division below from dividing by zero.
                int rows = Math.Max(1, (int)_appGridScrollViewer.ActualHeight / tileHeight);
                // Ceiling division of panel count by rows. Example: 5 panels in 2 rows gives 1 + 4
                // / 2 = 3 columns. With no panels it still yields 1 column.
                int columns = 1 + (_programPanels.Count - 1) / rows;

                for (int c = 0; c < columns; c++)
                {
                    ColumnDefinition column = new ColumnDefinition();
                    column.Width = new GridLength(tileWidth);
                    _appGrid.ColumnDefinitions.Add(column);
                }

                for (int r = 0; r < rows; r++)
                {
                    _appGrid.RowDefinitions.Add(new RowDefinition());
                }

                for (int p = 0; p < _programPanels.Count; p++)
                {
                    ProgramPanel panel = _programPanels[p];
                    // Horizontal layout fills column by column. Example: with 2 rows, panel 3 goes
                    // to column 1, row 1.
                    Grid.SetColumn(panel, p / rows);
                    Grid.SetRow(panel, p % rows);
                    _appGrid.Children.Add(panel);
                }

                _appGridScrollViewer.PanningMode = PanningMode.HorizontalOnly;
            }
        }

        /// <summary>
        /// Ignores ids that have no tile, for example a status that arrives after its program was
        /// dropped from the list.
        /// </summary>
        public void OnProgramUpdateStatusChanged(int programId, ProgramUpdateStatus status, string progressInfo = "")
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { OnProgramUpdateStatusChanged(programId, status, progressInfo); }));
                return;
            }

            ProgramPanel programPanel = _programPanels.Find(p => p.ProgramId == programId);

            if (programPanel != null)
            {
                programPanel.SetUpdateStatus(status, progressInfo);
            }
        }

        public void OnProgramRunningStatusChanged(int programId, ProgramRunningStatus status)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { OnProgramRunningStatusChanged(programId, status); }));
                return;
            }

            ProgramPanel programPanel = _programPanels.Find(p => p.ProgramId == programId);

            if (programPanel != null)
            {
                programPanel.SetRunningStatus(status);
            }
        }

        /// <summary>
        /// Called from a tile's MouseUp on the UI thread, so the running state is set on the tile
        /// before the event goes out.
        /// </summary>
        private void StartProgram(int programId)
        {
            // Immediately show starting, avoid multiple clicks
            OnProgramRunningStatusChanged(programId, ProgramRunningStatus.ProgramRunning);
            // Throws if no one has subscribed to RequestProgramStart.
            RequestProgramStart.Invoke(programId);
        }

        /// <summary>
        /// Adds a green log line for a started event, stamped with its begin time. Events without a
        /// program id get the fixed [ElleRo] prefix.
        /// </summary>
        public void EventStarted(CloudEvent evt)
        {
            DateTime time = evt.BeginDatetime;
            string prefix;

            if (evt.ProgramId != null)
            {
                prefix = $"[Prog #{evt.ProgramId}] ";
            }
            else
            {
                prefix = "[ElleRo] ";
            }

            Log(time, prefix + evt.Type + " (event started)", Colors.LawnGreen);
        }

        public void EventEnded(CloudEvent evt)
        {
            // EndDatetime is read with .Value, so an ended event without an end time throws here.
            DateTime time = evt.EndDatetime.Value;
            string prefix;

            if (evt.ProgramId != null)
            {
                prefix = $"[Prog #{evt.ProgramId}] ";
            }
            else
            {
                prefix = "[ElleRo] ";
            }

            // Success is a nullable value that is dereferenced directly, so an ended event must
            // always carry it.
            Log(time, prefix + evt.Type + " Complete: " + (evt.Success.Value ? "Success" : "Failure"), evt.Success.Value ? Colors.Lime : Colors.Red);
        }

        /// <summary>
        /// Appends one line to both the on-screen log and the HTML list. It can be called from any
        /// thread. The line reads as the timestamp in yyyy.MM.dd HH:mm:ss form, a dash, then the
        /// message.
        /// </summary>
        public void Log(DateTime time, string message, Color color)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { Log(time, message, color); }));
                return;
            }

            // Each line is its own Run ending in a newline, so the Inline count below is the
            // number of lines.
            Run run = new Run($"{time:yyyy.MM.dd HH:mm:ss} - {message}\n");
            run.Foreground = new SolidColorBrush(color);
            _logsParagraph.Inlines.Add(run);
            
            // Once there are more than MaxLogs runs, the whole on-screen log is dropped rather
            // than trimmed, so the view starts empty again. The HTML list below is trimmed one
            // entry at a time instead.
            if (_logsParagraph.Inlines.Count > MaxLogs)
            {
                _logsParagraph.Inlines.Clear();
            }
            
            // Auto-scroll only while the user is not focused in the box, so reading older lines is
            // not interrupted.
            if (!_logBox.IsFocused)
            {
                _logBox.ScrollToEnd();
            }

            // Drops the alpha channel. For example, Colors.Orange becomes #FFA500.
            string colorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            // Uses the same timestamp and message as the on-screen line, wrapped in a colored span
            // inside its own div.
            _logHtmlEntries.Add($"<div><span style=\"color:{colorHex}\">{time:yyyy.MM.dd HH:mm:ss} - {message}</span></div>");

            // Oldest entry removed first, so the F2 dump keeps at most the MaxLogs most recent
            // lines.
            if (_logHtmlEntries.Count > MaxLogs)
            {
                _logHtmlEntries.RemoveAt(0);
            }
        }

        /// <summary>
        /// Used within this class for errors such as an unreadable skin JSON. The default level is
        /// Info.
        /// </summary>
        public void Log(DateTime time, string message, LogLevel logLevel = LogLevel.Info)
        {
            // Throws KeyNotFoundException for any level missing from _logColors.
            Log(time, message, _logColors[logLevel]);
        }

        #region Modal elements

        /// <summary>
        /// Puts the element's Content into the shared modal panel and attaches the dimming screen
        /// over the whole window.
        /// </summary>
        private void ShowModalContent(ModalElement modalElement)
        {
            // Only one modal at a time. A request made while one is open is ignored, so its
            // actions never run.
            if (_mainPanel.Children.Contains(_modalScreen))
            {
                return;
            }

            // The modal element's Hide event is what removes the dimming screen. Every modal must
            // raise it to close.
            modalElement.Hide += () => { HideModalContent(); };

            // Clearing first removes the content of the previous modal, which stays in _modalPanel
            // after it closes.
            _modalPanel.Children.Clear();
            _modalPanel.Children.Add(modalElement.Content);
            _mainPanel.Children.Add(_modalScreen);
        }

        /// <summary>
        /// Does nothing when no modal is shown.
        /// </summary>
        private void HideModalContent()
        {
            if (_mainPanel.Children.Contains(_modalScreen))
            {
                _mainPanel.Children.Remove(_modalScreen);
            }
        }

        /// <summary>
        /// The full-screen toggle applies its change as soon as it is clicked. Ok and Cancel both
        /// only close the modal, and the chosen mode is stored when the window closes, through
        /// SaveWindowSettings.
        /// </summary>
        public void ShowSettingsMenu()
        {
            StackPanel modalContent = new StackPanel();
            modalContent.Orientation = Orientation.Vertical;
            ModalElement modal = new ModalElement(modalContent);
            
            TextBlock title = new TextBlock();
            title.Foreground = new SolidColorBrush(Colors.White);
            title.Text = "Settings";
            title.FontSize = 36 * _uiRenderFactor;
            title.FontWeight = FontWeights.Bold;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(16, 48, 16, 32);
            modalContent.Children.Add(title);

            Grid fullScreenPanel = new Grid();
            fullScreenPanel.Width = 500 * _uiRenderFactor;
            fullScreenPanel.Margin = new Thickness(0, 16, 0, 16);
            fullScreenPanel.HorizontalAlignment = HorizontalAlignment.Center;
            fullScreenPanel.ColumnDefinitions.Add(new ColumnDefinition());
            fullScreenPanel.ColumnDefinitions.Add(new ColumnDefinition());
            fullScreenPanel.RowDefinitions.Add(new RowDefinition());
            modalContent.Children.Add(fullScreenPanel);

            ToggleButton fullScreenButton = new ToggleButton();
            
            fullScreenButton.Margin = new Thickness(0, 8, 0, 8);
            fullScreenButton.HorizontalAlignment = HorizontalAlignment.Left;
            fullScreenButton.VerticalAlignment = VerticalAlignment.Center;
            fullScreenButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            // The checked state mirrors the current window style, using the same test as
            // SaveWindowSettings.
            fullScreenButton.IsChecked = WindowStyle == WindowStyle.None;
            fullScreenButton.Click += (s, e) =>
            {
                bool? isFullScreen = fullScreenButton.IsChecked;
                if (isFullScreen ?? false)
                {
                    ResizeMode = ResizeMode.NoResize;
                    WindowStyle = WindowStyle.None;
                    // Dropping to Normal first forces a real state change, so the borderless
                    // window is maximized again and covers the whole screen.
                    WindowState = WindowState.Normal;
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    // Leaving full screen keeps the window maximized, now with a border and
                    // resizable.
                    ResizeMode = ResizeMode.CanResize;
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    WindowState = WindowState.Maximized;
                }
            };
            Grid.SetColumn(fullScreenButton, 0);
            fullScreenPanel.Children.Add(fullScreenButton);

            TextBlock fullScreenText = new TextBlock();

            fullScreenText.Margin = new Thickness(0, 8, 0, 8);
            fullScreenText.VerticalAlignment = VerticalAlignment.Center;
            fullScreenText.TextAlignment = TextAlignment.Left;
            fullScreenText.FontSize = 32 * _uiRenderFactor;
            fullScreenText.Foreground = new SolidColorBrush(Colors.White);
            fullScreenText.Text = "Full screen";
            Grid.SetColumn(fullScreenText, 1);
            fullScreenPanel.Children.Add(fullScreenText);


            Grid actionsPanel = new Grid();
            actionsPanel.Width = 500 * _uiRenderFactor;
            actionsPanel.Margin = new Thickness(0, 32, 0, 48);
            actionsPanel.HorizontalAlignment = HorizontalAlignment.Center;
            actionsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            actionsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            modalContent.Children.Add(actionsPanel);

            Button cancelButton = new Button();
            cancelButton.Content = "Cancel";
            cancelButton.Width = 200;
            cancelButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            cancelButton.HorizontalAlignment = HorizontalAlignment.Left;
            cancelButton.Click += (s, e) => modal.Close();
            Grid.SetColumn(cancelButton, 0);
            actionsPanel.Children.Add(cancelButton);

            Button okButton = new Button();
            okButton.Content = "Ok";
            okButton.Width = 200;
            okButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            okButton.HorizontalAlignment = HorizontalAlignment.Right;
            okButton.Click += (s, e) => modal.Close();
            Grid.SetColumn(okButton, 1);
            actionsPanel.Children.Add(okButton);

            ShowModalContent(modal);
        }

        /// <summary>
        /// Ok closes the modal and then runs onAccept. Cancel only closes it. If another modal is
        /// already open nothing is shown, so onAccept is never called.
        /// </summary>
        public void ShowConfirmationRequest(string message, Action onAccept = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { ShowConfirmationRequest(message, onAccept); }));
                return;
            }

            StackPanel modalContent = new StackPanel();
            modalContent.Orientation = Orientation.Vertical;
            ModalElement modal = new ModalElement(modalContent);

            TextBlock title = new TextBlock();
            title.Foreground = new SolidColorBrush(Colors.White);
            title.Text = message;
            title.FontSize = 36 * _uiRenderFactor;
            title.FontWeight = FontWeights.Bold;
            title.TextWrapping = TextWrapping.Wrap;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.TextAlignment = TextAlignment.Center;
            title.Margin = new Thickness(16, 48, 16, 8);
            modalContent.Children.Add(title);

            Grid actionsPanel = new Grid();
            actionsPanel.Width = 500 * _uiRenderFactor;
            actionsPanel.Margin = new Thickness(0, 8, 0, 48);
            actionsPanel.HorizontalAlignment = HorizontalAlignment.Center;
            actionsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            actionsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            modalContent.Children.Add(actionsPanel);

            Button cancelButton = new Button();
            cancelButton.Content = "Cancel";
            cancelButton.Width = 200;
            cancelButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            cancelButton.HorizontalAlignment = HorizontalAlignment.Left;
            cancelButton.Click += (s, e) => modal.Close();
            Grid.SetColumn(cancelButton, 0);
            actionsPanel.Children.Add(cancelButton);

            Button okButton = new Button();
            okButton.Content = "Ok";
            okButton.Width = 200;
            okButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            okButton.HorizontalAlignment = HorizontalAlignment.Right;
            okButton.Click += (s, e) =>
            {
                modal.Close();
                onAccept?.Invoke();
            };
            Grid.SetColumn(okButton, 1);
            actionsPanel.Children.Add(okButton);

            ShowModalContent(modal);
        }

        /// <summary>
        /// The one-button version of ShowConfirmationRequest. The constructor uses it for the
        /// settings-error notice, with RestartClient as onAccept.
        /// </summary>
        public void ShowMessage(string message, Action onAccept = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { ShowMessage(message, onAccept); }));
                return;
            }

            StackPanel modalContent = new StackPanel();
            modalContent.Orientation = Orientation.Vertical;
            ModalElement modal = new ModalElement(modalContent);

            TextBlock title = new TextBlock();
            title.Foreground = new SolidColorBrush(Colors.White);
            title.Text = message;
            title.FontSize = 36 * _uiRenderFactor;
            title.FontWeight = FontWeights.Bold;
            title.TextWrapping = TextWrapping.Wrap;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.TextAlignment = TextAlignment.Center;
            title.Margin = new Thickness(16, 48, 16, 8);
            modalContent.Children.Add(title);

            Grid actionsPanel = new Grid();
            actionsPanel.Width = 500 * _uiRenderFactor;
            actionsPanel.Margin = new Thickness(0, 8, 0, 48);
            actionsPanel.HorizontalAlignment = HorizontalAlignment.Center;
            actionsPanel.ColumnDefinitions.Add(new ColumnDefinition());
            modalContent.Children.Add(actionsPanel);

            Button okButton = new Button();
            okButton.Content = "Ok";
            okButton.Width = 200;
            okButton.LayoutTransform = new ScaleTransform(_uiRenderFactor, _uiRenderFactor);
            okButton.HorizontalAlignment = HorizontalAlignment.Center;
            okButton.Click += (s, e) =>
            {
                modal.Close();
                onAccept?.Invoke();
            };
            // The grid has only one column, so column 1 is clamped to column 0.
            Grid.SetColumn(okButton, 1);
            actionsPanel.Children.Add(okButton);

            ShowModalContent(modal);
        }

        /// <summary>
        /// Shows a wait notice with no buttons, then raises RequestClientRestart. It is reached
        /// from the Ok of the settings-error message.
        /// </summary>
        private void RestartClient()
        {
            StackPanel modalContent = new StackPanel { Orientation = Orientation.Vertical };
            ModalElement modal = new ModalElement(modalContent);

            TextBlock title = new TextBlock();
            title.Foreground = new SolidColorBrush(Colors.White);
            title.Text = "Restarting client, please wait ...";
            title.FontSize = 36 * _uiRenderFactor;
            title.FontWeight = FontWeights.Bold;
            title.TextWrapping = TextWrapping.Wrap;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(16, 48, 16, 48);
            modalContent.Children.Add(title);

            ShowModalContent(modal);
            // Throws if no one has subscribed. The "please wait" modal has no buttons, so it stays
            // until the client restarts.
            RequestClientRestart();
        }

        #endregion

        /// <summary>
        /// Raises the event directly, so it throws if nothing has subscribed.
        /// </summary>
        public void ShutdownDevice()
        {
            RequestDeviceShutdown();
        }
        
        public void ShutdownDeviceGroup()
        {
            RequestDeviceGroupShutdown();
        }

        /// <summary>
        /// Hides Window.Close so that calls from other threads are posted to the dispatcher. A call
        /// made through a Window-typed reference goes to base.Close directly instead.
        /// </summary>
        public new void Close()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { Close(); }));
                return;
            }

            base.Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // Settings are applied here, once the window handle exists and before the window is
            // first shown.
            LoadLastWindowSettings();

            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Runs on each close path: Escape, the Quit confirmation and Close posted from another
        /// thread.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Saved before base.OnClosing, so the state is written even if the close is later
            // cancelled.
            SaveWindowSettings();

            base.OnClosing(e);
        }
    }
}
