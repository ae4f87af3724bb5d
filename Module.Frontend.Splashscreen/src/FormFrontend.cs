/*
 * Shows a borderless, maximized splash window with a version number, main and sub task text, a
 * server status line and a logo, plus an embedded browser used as a colored, scrolling log
 * console. Public setters and internal callbacks may be called from any thread: each one re-enters
 * itself on the UI thread before it touches any control. Each setter then calls RealignAll, which
 * places the controls from their current sizes. A log row is built in three steps:
 * BeforeTextAppend starts the row, the Append helpers add styled spans, and ScrollContent attaches
 * the row and scrolls to it.
 */
using ZenvoNor.Logging;
using Module.Frontend.Splashscreen.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Utils;
using Utils.Logging;

namespace Module.Frontend.Splashscreen {
    public class FormFrontend : Form {
        private Label _versionNumber,
                        _mainTaskLabel,
                        _subTaskLabel;
        private PictureBox _cloudLogo;
        private Label _serverStatus;
        /// <summary>
        /// Set once, on the first Shown event, so that a thread waiting on it resumes only after
        /// the window is visible.
        /// </summary>
        private AtrManualResetEvent _readyEvent;
        private Button _quitButton;
        private WebBrowser _webView;
        /// <summary>
        /// True while _webView is in Controls. When it is true, RealignAll lays out the labels in
        /// the top half of the form only.
        /// </summary>
        private bool _logVisible = false;

        /// <summary>
        /// Read once, before InitializeComponent, because InitializeComponent creates _quitButton
        /// only when this is set and RealignAll touches the button only under the same flag.
        /// </summary>
        private readonly bool _quitButtonActive;

        /// <summary>
        /// Counts the rows added since the log was last cleared. _currentLine is the row being
        /// built between BeforeTextAppend and ScrollContent, and it is null at all other times.
        /// </summary>
        private int _numLines = 0;
        private HtmlElement _currentLine;

        /// <summary>
        /// Fixed column widths keep the category and program-id columns aligned from row to row.
        /// </summary>
        const int CategoryColumnWidthPx = 110;
        const int ProgramIdColumnWidthPx = 80;

        public FormFrontend(AtrManualResetEvent readyEvent) {
            _quitButtonActive = Locales.Instance.ShowQuitButton;

            InitializeComponent();

            _readyEvent = readyEvent;
            // The reference is cleared after Set, so the form keeps no hold on an event that its
            // creator disposes once the wait ends.
            Shown += (object sender, EventArgs args) => {
                _readyEvent.Set();
                _readyEvent = null;
            };

            Resize += (object sender, EventArgs args) => {
                RealignAll();
            };

            // Styling and placing the browser waits until its blank page has loaded, because
            // Document.Body is not usable before then.
            _webView.DocumentCompleted += FireReadyCallback;
        }

        /// <summary>
        /// Builds every control in code. The browser is created but not added to Controls, so the
        /// log stays hidden until F1 is pressed. The browser's PreviewKeyDown is routed to
        /// OnKeyPressed, so the same shortcuts work while the browser has focus. The fixed Location
        /// of _serverStatus and the 500px height of _webView are replaced later by RealignAll and
        /// FireReadyCallback.
        /// </summary>
        private void InitializeComponent() {
            KeyDown += OnKeyPressed;
            KeyPreview = true;

            Padding = new Padding(8);

            var resources = new ComponentResourceManager(typeof(FormFrontend));
            _versionNumber = new Label() {
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.DimGray,
                Font = new Font("HelveticaNeueLT Std Lt", 16F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
                Name = "_versionNumber",
                TabIndex = 10,
                Text = "<missing version number>"
            };
            _mainTaskLabel = new Label() {
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font("HelveticaNeueLT Std Lt", 40F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
                Name = "_mainTaskLabel",
                TabIndex = 0,
                Text = ""
            };
            _subTaskLabel = new Label() {
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font("HelveticaNeueLT Std Lt", 20F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
                Name = "_subTaskLabel",
                TabIndex = 1,
                Text = ""
            };
            _cloudLogo = new PictureBox() {
                AutoSize = true,
                BackColor = Color.Transparent,
                Image = ((Image)(resources.GetObject("_cloudLogo.Image"))),
                Name = "_cloudLogo",
                TabIndex = 2,
                TabStop = false
                
            };
            _serverStatus = new Label {
                AutoSize = true,
                Font = new Font("HelveticaNeueLT Std Lt", 16F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
                Location = new Point(951, 527),
                Name = "_serverStatus",
                RightToLeft = RightToLeft.No,
                Size = new Size(67, 27),
                TabIndex = 3,
                Text = "",
                TextAlign = System.Drawing.ContentAlignment.BottomRight,
            };
            ((ISupportInitialize)_cloudLogo).BeginInit();
            SuspendLayout();
            _webView = new WebBrowser() {
                AllowNavigation = false,
                AllowWebBrowserDrop = false,
                Dock = DockStyle.None,
                IsWebBrowserContextMenuEnabled = false,
                AutoSize = false,
                Name = "_webView",
                ScriptErrorsSuppressed = true,
                Size = new Size(Width, 500),
                TabIndex = 0,
                Url = new Uri("about:blank", UriKind.Absolute),
                WebBrowserShortcutsEnabled = false
            };
            _webView.PreviewKeyDown += (object sender, PreviewKeyDownEventArgs args) => OnKeyPressed(_webView, new KeyEventArgs(args.KeyData));

            if (_quitButtonActive) {
                InitQuitButton();
            }

            BackColor = Color.FromArgb(235, 235, 235);
            ClientSize = new Size(1029, 562);
            ControlBox = false;
            Controls.Add(_versionNumber);
            Controls.Add(_serverStatus);
            Controls.Add(_cloudLogo);
            Controls.Add(_subTaskLabel);
            Controls.Add(_mainTaskLabel);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            Name = "FormFrontend";
            ShowIcon = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ZenvoNor Client";
            WindowState = FormWindowState.Maximized;
            ((ISupportInitialize)_cloudLogo).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Creates a flat, borderless "X" button that closes the form, like Escape does. Its size
        /// and position are not set here: RealignAll makes it a square of Width/26 at the top-right
        /// corner.
        /// </summary>
        private void InitQuitButton() {
            _quitButton = new Button();
            _quitButton.Name = "Quit button";
            _quitButton.FlatStyle = FlatStyle.Flat;
            _quitButton.FlatAppearance.BorderSize = 0;
            _quitButton.TabStop = false;
            _quitButton.BackColor = Color.LightGray;
            _quitButton.ForeColor = Color.DarkGray;
            _quitButton.FlatAppearance.MouseDownBackColor = Color.Gray;
            _quitButton.Text = "X";
            _quitButton.Font = new Font("HelveticaNeueLT Std Lt", 26, FontStyle.Bold, GraphicsUnit.Point);
            _quitButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _quitButton.MouseClick += (object sender, MouseEventArgs args) => {
                Close();
            };
            Controls.Add(_quitButton);
        }

        /// <summary>
        /// Handles keys from both the form and the browser. Escape closes the form. F1 adds or
        /// removes the browser from Controls, flips _logVisible and lays out the form again. F2
        /// writes the current log body to Logs/&lt;timestamp&gt;.html; any exception, including one
        /// from a missing document, is logged rather than thrown.
        /// </summary>
        private void OnKeyPressed(object sender, KeyEventArgs e) {
            if(e.KeyCode == Keys.Escape) {
                e.Handled = true;
                Close();

            } else if(e.KeyCode == Keys.F1) {
                e.Handled = true;
                if(_logVisible) {
                    Controls.Remove(_webView);
                } else {
                    Controls.Add(_webView);
                    // Moves focus back to the form instead of leaving it on the browser that was
                    // just added.
                    Focus();
                }
                _logVisible = !_logVisible;
                RealignAll();
            
            } else if(e.KeyCode == Keys.F2) {
                e.Handled = true;
                try {
                    if(!System.IO.Directory.Exists("Logs")) {
                        System.IO.Directory.CreateDirectory("Logs");
                    }
                    // The relative "Logs" folder lands under the current working directory. The
                    // hour format is 24-hour, so morning and afternoon dumps get different names.
                    string path = "Logs/" + DateTime.Now.ToString("yyyy-M-d HH.mm.ss.fff") + ".html";
                    // The style is prepended because the body's inline Style, set in
                    // FireReadyCallback, belongs to the body element itself and is not part of
                    // InnerHtml.
                    string style = "<style>* { font-family:Arial, Helvetica, sans-serif; font-size: 12px; background: #000; }</style>\n";
                    System.IO.File.WriteAllText(path, style + _webView.Document.Body.InnerHtml);
                    Logger.Log(LogLevel.Info, "Log file dumped");
                } catch(Exception ex) {
                    Logger.Log(LogLevel.Error, "Could not dump logs", ex.Message);
                }
            }
        }

        /// <summary>
        /// Off the UI thread, Invoke runs this same method on the UI thread and blocks the caller
        /// until it finishes. SetMainTask, SetConnectionStatus and SetSubTask follow the same
        /// pattern.
        /// </summary>
        public void SetVersionNumber(string version) {
            if(_versionNumber.InvokeRequired) {
                _versionNumber.Invoke(new Action<string>(SetVersionNumber), version);
            } else {
                _versionNumber.Text = version;
                RealignAll();
            }
        }

        public void SetMainTask(string name) {
            if(_mainTaskLabel.InvokeRequired) {
                _mainTaskLabel.Invoke(new Action<string>(SetMainTask), name);
            } else {
                _mainTaskLabel.Text = name;
                RealignAll();
            }
        }

        private void RealignAll() {
            // Example: with Height 1080 and the log shown, height is 540. The main task is centred
            // vertically in those 540px, the sub task sits 30px below it, the version and status
            // sit at the bottom-left and bottom-right of that area, and the logo is top-centred.
            // With Width 1920, the quit button is 73px square, since 1920/26 uses integer
            // division.
            int height = _logVisible ? (Height / 2) : Height;
            _versionNumber.Location = new Point(Padding.Left, height - Padding.Bottom - _versionNumber.Height);
            _mainTaskLabel.Location = new Point((Width - _mainTaskLabel.Width) / 2, (height - _mainTaskLabel.Height) / 2);
            _subTaskLabel.Location = new Point((Width - _subTaskLabel.Width) / 2, _mainTaskLabel.Location.Y + _mainTaskLabel.Height + 30);
            _serverStatus.Location = new Point(Width - _serverStatus.Width - Padding.Right, height - _serverStatus.Height - Padding.Bottom);
            _cloudLogo.Location = new Point((Width - _cloudLogo.Width) / 2, Padding.Top);
            if(_quitButtonActive) {
                _quitButton.Size = new Size(Width / 26, Width / 26);
                _quitButton.Location = new Point(Width - _quitButton.Width, 0);
            }
        }

        public void SetConnectionStatus(bool reachable, string status) {
            if(_serverStatus.InvokeRequired) {
                _serverStatus.Invoke(new Action<bool, string>(SetConnectionStatus), reachable, status);
            } else {
                _serverStatus.Text = status;
                // The status text is green when the server is reachable and red when it is not.
                _serverStatus.ForeColor = reachable ? Color.DarkGreen : Color.DarkRed;
                RealignAll();
            }
        }

        public void SetSubTask(string name) {
            if(_subTaskLabel.InvokeRequired) {
                _subTaskLabel.Invoke(new Action<string>(SetSubTask), name);
            } else {
                _subTaskLabel.Text = name;
                RealignAll();
            }
        }



        /// <summary>
        /// Once the counter passes 2048, the whole log is wiped rather than trimmed, which bounds
        /// the page size. The row started here becomes the first row of the emptied page.
        /// </summary>
        private void BeforeTextAppend() {
            if (++_numLines > 2048) {
                _webView.Document.Body.InnerHtml = "";
                _numLines = 0;
            }
            _currentLine = _webView.Document.CreateElement("div");
        }

        /// <summary>
        /// Attaches the row, then scrolls only if the view was already near the bottom. The
        /// distance from the bottom is the scroll height minus the scroll top minus the visible
        /// height. Example: 5000 - 4500 - 480 = 20, which is within a 14px line plus 25, so the
        /// view scrolls. If the user has scrolled up to a top of 3000, the distance is 1520 and the
        /// view stays where it is.
        /// </summary>
        private void ScrollContent() {
            _webView.Document.Body.AppendChild(_currentLine);

            Rectangle lineRectangle = _currentLine.OffsetRectangle;
            Rectangle documentRectangle = _webView.Document.Body.ScrollRectangle;
            Rectangle contentRectangle = _webView.Document.Body.OffsetRectangle;

            int distanceFromBottom = documentRectangle.Height - documentRectangle.Y - contentRectangle.Height;
            if (distanceFromBottom <= lineRectangle.Height + 25) {
                _currentLine.ScrollIntoView(false);
            }
            // Cleared so that no later call reuses a row that has already been attached.
            _currentLine = null;
        }

        /// <summary>
        /// Writes one log row: time, level in a fixed-width column, program id, and the message in
        /// the level's color. The exception is caught because the form can be disposed between the
        /// IsDisposed check and the Invoke.
        /// </summary>
        internal void MessageLoggedCallback(CloudLogMessage msg) {
            if(IsDisposed || _webView.IsDisposed) { return; }
            if(InvokeRequired || _webView.InvokeRequired) {
                try {
                    Invoke(new Action<CloudLogMessage>(MessageLoggedCallback), msg);
                }catch (ObjectDisposedException) {
                    //bugs out on app shutdown
                    return;
                }
                return;
            }
            // Read on the UI thread only; a browser engine may give no document (Mono has none).
            if(_webView.Document == null) { return; }

            BeforeTextAppend();
            AppendTime(msg.EmissionDatetime);
            Color catColor = AppendCategory(msg.LogLevel);
            AppendProgramId(catColor, msg.ProgramId);
            Append(true, null, false, catColor, msg.Content);
            ScrollContent();
        }

        private void FireReadyCallback(object sender, WebBrowserDocumentCompletedEventArgs e) {
            // Unsubscribed at once, so the styling and placement run only for the first completed
            // document.
            _webView.DocumentCompleted -= FireReadyCallback;

            _webView.Document.Body.Style = "font-family: DejaVu Sans Mono, monospace, mono, Courrier;"+
                                            "font-size: 7.85pt;"+
                                            "background-color: #888888;"+
                                            "scrollbar-face-color: #666666;"+
                                            "scrollbar-highlight-color: #333333;"+
                                            "scrollbar-3dlight-color: #333333;"+
                                            "scrollbar-darkshadow-color: #333333;"+
                                            "scrollbar-shadow-color: #333333;"+
                                            "scrollbar-arrow-color: #111111;"+
                                            "scrollbar-track-color: #222222;";
            // The browser takes the bottom half of the form, which matches the top half that
            // RealignAll uses while the log is shown.
            _webView.Size = new Size(Width, Height / 2);
            _webView.Location = new Point(0, Height / 2);
        }

        /// <summary>
        /// Writes a row at the event's start time, with the event type in the category column
        /// colored lawn green.
        /// </summary>
        internal void EventStartedCallback(CloudEvent evt) {
            if(IsDisposed || _webView.IsDisposed) { return; }
            if(InvokeRequired || _webView.InvokeRequired) {
                try {
                    Invoke(new Action<CloudEvent>(EventStartedCallback), evt);
                } catch (ObjectDisposedException) {
                    //bugs out on app shutdown
                    return;
                }
                return;
            }
            if(_webView.Document == null) { return; }

            BeforeTextAppend();
            AppendTime(evt.BeginDatetime);
            Color catColor = AppendCategory(evt.Type);
            AppendProgramId(catColor, evt.ProgramId);
            Append(true, null, false, catColor, "(event started)");
            ScrollContent();
        }

        /// <summary>
        /// Reads EndDatetime.Value and Success.Value, which throw if either is null. The category
        /// stays green, while the program id and the bold result text are lime on success and red
        /// on failure.
        /// </summary>
        internal void EventEndedCallback(CloudEvent evt) {
            if(IsDisposed || _webView.IsDisposed) { return; }
            if(InvokeRequired || _webView.InvokeRequired) {
                try {
                    Invoke(new Action<CloudEvent>(EventEndedCallback), evt);
                } catch (ObjectDisposedException) {
                    //bugs out on app shutdown
                    return;
                }
                return;
            }
            if(_webView.Document == null) { return; }

            BeforeTextAppend();
            AppendTime(evt.EndDatetime.Value);
            AppendCategory(evt.Type);
            Color catColor = evt.Success.Value ? Color.Lime : Color.Red;
            AppendProgramId(catColor, evt.ProgramId);
            Append(true, null, true, catColor, "Complete: " + (evt.Success.Value ? "Success" : "Failure"));
            ScrollContent();
        }

        private void AppendTime(DateTime dt) {
            // Writes 24-hour time with zero padding and no spacer, so the time starts each row
            // flush left. For example, 9h 5m 3s 7ms gives "09:05:03.007".
            Append(false, null, false, Color.FromArgb(200, 200, 200), string.Format("{0:00}:{1:00}:{2:00}.{3:000}", dt.Hour, dt.Minute, dt.Second, dt.Millisecond));
        }

        private void Append(bool prependSpacer, int? width, bool bold, Color color, string str) {
            AppendCustom("span", prependSpacer, width, bold, color, str);
        }

        /// <summary>
        /// The color becomes #RRGGBB and its alpha is dropped; for example, DarkOrange (255, 140,
        /// 0) gives "#FF8C00". InnerText inserts the text as text, not markup. A spacer adds 20px
        /// of left padding, and a width makes the element a fixed column; both make it
        /// inline-block.
        /// </summary>
        private void AppendCustom(string elementName, bool prependSpacer, int? width, bool bold, Color color, string str) {
            string colorStr = string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            HtmlElement div = _webView.Document.CreateElement(elementName);
            div.Style = "font-weight:" + (bold ? "bold" : "inherit") + ";"
                        + "color:" + colorStr;
            if(prependSpacer) {
                div.Style += "; display:inline-block; padding-left:20px";
            }
            if(width != null) {
                div.Style += "; display:inline-block; width: " + width + "px";
            }
            div.InnerText = str;
            _currentLine.AppendChild(div);
        }

        /// <summary>
        /// Info is near-white, Warning is orange and Error is dark red. Debug and any other value
        /// are gray. The level's enum name is printed in bold.
        /// </summary>
        private Color AppendCategory(LogLevel logLevel) {
            Color catColor;
            switch(logLevel) {
                case LogLevel.Info:
                    catColor = Color.FromArgb(235, 235, 235);
                    break;
                case LogLevel.Warning:
                    catColor = Color.DarkOrange;
                    break;
                case LogLevel.Error:
                    catColor = Color.DarkRed;
                    break;
                case LogLevel.Debug:
                default:
                    catColor = Color.FromArgb(96, 96, 96);
                    break;
            }
            Append(true, CategoryColumnWidthPx, true, catColor, logLevel.ToString());
            return catColor;
        }

        private Color AppendCategory(CloudEventType type) {
            Color catColor = Color.LawnGreen;
            Append(true, CategoryColumnWidthPx, true, catColor, type.ToString());
            return catColor;
        }

        /// <summary>
        /// A null id prints the fixed tag "[ElleRo]"; otherwise the id is printed as, for example,
        /// "[Prog #7]" for 7.
        /// </summary>
        private void AppendProgramId(Color color, int? id) {
            Append(true, ProgramIdColumnWidthPx, false, color, id == null ? "[ElleRo]" : "[Prog #" + id.Value + "]");
        }
    }
}
