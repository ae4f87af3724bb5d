/*
 * Runs the splash form on its own UI thread and blocks the constructor until the form has been
 * shown, so _form is set before any override uses it. Overrides forward frontend notifications to
 * the form, after calling base where they do. Log messages whose level compares greater than
 * LocalLogLevel are dropped; events are not filtered.
 */
using ZenvoNor.Logging;
using Factory.Base;
using System;
using System.Windows.Forms;
using Utils;
using Utils.Logging;

namespace Module.Frontend.Splashscreen {
    public class SplashscreenFrontendFactory : FrontendFactory {
        private FormFrontend _form;

        public SplashscreenFrontendFactory() {
            AtrManualResetEvent formReadyEvent = new AtrManualResetEvent(false);
            new SafeThread("Splashscreen frontend main", () => {
                Application.EnableVisualStyles();
                // The form is disposed when Run returns. The finally block makes TriggerExit run
                // even if the message loop throws.
                using(FormFrontend form = new FormFrontend(formReadyEvent)) {
                    try {
                        _form = form;
                        Application.Run(form);
                    } finally {
                        TriggerExit();
                    }
                }
            }).Start();

            // _form is assigned before Run, so by the time Shown releases this wait it is set.
            formReadyEvent.WaitOne();
            formReadyEvent.Dispose();
        }

        public override void SetVersionNumber(string version) {
            _form.SetVersionNumber(version);
        }

        public override void OnMainTaskChanged(string name) {
            base.OnMainTaskChanged(name);
            _form.SetMainTask(name);
        }

        public override void OnServerConnectionStatusChanged(bool reachable, string status) {
            base.OnServerConnectionStatusChanged(reachable, status);
            _form.SetConnectionStatus(reachable, status);
        }

        public override void OnSubTaskChanged(string name) {
            base.OnSubTaskChanged(name);
            _form.SetSubTask(name);
        }

        public override void OnNumProcessRunningChanged(int numRunningProcesses) {
            base.OnNumProcessRunningChanged(numRunningProcesses);
        }

        public override void OnMessageLogged(CloudLogMessage message) {
            if(message.LogLevel > LocalLogLevel) { return; }
            _form.MessageLoggedCallback(message);
        }

        public override void OnEventStarted(CloudEvent evt) {
            _form.EventStartedCallback(evt);
        }

        public override void OnEventEnded(CloudEvent evt) {
            _form.EventEndedCallback(evt);
        }

        /// <summary>
        /// Close may be called from any thread. Off the form's thread, Invoke runs the close on
        /// that thread and waits for it to finish.
        /// </summary>
        public override void Close() {
            if(_form.InvokeRequired) {
                _form.Invoke(new Action(() => {
                    _form.Close();
                }));
            } else {
                _form.Close();
            }
        }
    }
}
