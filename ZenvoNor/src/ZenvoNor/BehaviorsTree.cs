/*
 * Builds the client's main behaviour tree over a shared State. The root starts the server API
 * manager when needed, then handles raised signals (first run, announce, reboot, shutdown,
 * restart, group shutdown, update and reconfigure), keeps configuration and licences valid, and
 * pulses the process manager. It also raises update and reconfigure signals on timers and ends
 * with a short wait. Branches talk through State: for example, PeriodicReconfigure raises
 * ClientConfigureRequired, which the reconfiguration branch handles with TryDownloadConfig. Server
 * actions build a request, send it with the cached HTTP configuration and the general cancellation
 * token, block for the answer and record it with TrackServerApiCall.
 */
using System;
using Belsavan.HttpLibrary;
using ZenvoNor.Behaviors;
using ZenvoNor.Behaviors.Helpers;
using LanneTor;
using ZenvoNor.ServerApi;
using ZenvoNor.Logging;
using PelraNo;
using Belsavan.ZalteLor;
using System.Net.Http;
using System.IO;
using System.Diagnostics;
using Ulice3.LicencingCore;
using System.Security;
using Utils.Logging;
using LogLevel = Utils.Logging.LogLevel;
using Newtonsoft.Json.Linq;
using Utils;
using Factory;

namespace ZenvoNor
{
	class BehaviorsTree
	{
		public TreeNode<State> TreeRoot {
			get {
				// A new root and new child nodes are built on each get. The Add order below sets
				// the order in which the root holds its children, so the server API check comes
				// first and the half-second wait comes last.
				Selector<State> retval = new Selector<State>("Tree Root");

				// ServerAPIManager thread
				retval.Add(new Decorator<State>("ServerAPIManager not running",
						(State ctx) => {
							return !ctx.ServerApiManagerRunning;
						},
						StartServerApiThread));

				// This branch reads the per-instance _clientFirstRunSignal rather than a State
				// member, and keeps the CloudEvent it begins in ctx.ClientStartingEvent.
				retval.Add(SignalHelper.On("_clientFirstRunSignal", (State ctx) => { return _clientFirstRunSignal; },
					TreeLog.BeginEvent(CloudEventType.ClientRunning, (State ctx, CloudEvent evt) => { ctx.ClientStartingEvent = evt; })
				));

				// Announce to server
				retval.Add(SignalHelper.On("AnnounceToServer", (State ctx) => { return ctx.AnnounceToServer; }, AnnounceToServer));
				// Device reboot request
				retval.Add(SignalHelper.On("DeviceRebootRequired", (State ctx) => { return ctx.DeviceRebootRequired; }, OSBehaviors.RebootDevice));
				// Device shutdown request
				retval.Add(SignalHelper.On("DeviceShutdownRequired", (State ctx) => { return ctx.DeviceShutdownRequired; }, OSBehaviors.ShutdownDevice));
				// Client restart request
				retval.Add(SignalHelper.On("ClientRestartRequired", (State ctx) => { return ctx.ClientRestartRequired; }, OSBehaviors.RestartClient));
				// Device group shutdown request
				retval.Add(SignalHelper.On("DeviceGroupShutdown", (State ctx) => { return ctx.DeviceGroupShutdown; }, RequestGroupShutdown));
				// Forced client update
				retval.Add(SignalHelper.On("ClientUpdateRequired", (State ctx) => { return ctx.ClientUpdateRequired; }, TryUpdateClient));

				// Forced device reconfiguration
				retval.Add(SignalHelper.On("ClientConfigureRequired", (State ctx) => { return ctx.ClientConfigureRequired; }, ConfigBehaviors.TryConfigureClient(TryDownloadConfig)));

				// Ensure device configuration
				retval.Add(ConfigBehaviors.EnsureConfigured);

				// Ensure licences
				retval.Add(LicenceBehaviors.EnsureAllLicencesValid);

				// Pulse process manager
				retval.Add(!new ActionNode<State>("Pulse ProcessManager", (State ctx) => { ctx.ProcessManager.Pulse(); }));

				// If client auto update is enabled, check regularly for updates
				retval.Add(LookForClientUpdate);

				// Periodic reconfiguration
				retval.Add(PeriodicReconfigure);

				retval.Add(GetSomeSleep);

				return retval;
			}
		}

		/// <summary>
		/// There is one signal per BehaviorsTree instance, read by the first-run branch. Every
		/// TreeRoot built from this instance captures it, so they all share its state.
		/// </summary>
		private readonly Signal _clientFirstRunSignal = new Signal(true);

		/// <summary>
		/// Every 5 seconds, via the TimerDecorator, this raises ClientConfigureRequired, which the
		/// root's reconfiguration branch handles with TryDownloadConfig.
		/// </summary>
		public TreeNode<State> PeriodicReconfigure => new TimerDecorator<State>(TimeSpan.FromSeconds(5), new ActionNode<State>("Raise client configure signal", (State ctx) => { ctx.ClientConfigureRequired.Raise(); }));

		public TreeNode<State> LookForClientUpdate
		{
			get {
				return new TimerDecorator<State>(TimeSpan.FromSeconds(30),
						new ActionNode<State>("LookForClientUpdate",
							(State ctx) => {
								// Each run gated by the 30-second timer reads the update state.
								// The update signal is raised unless sync is Unknown or both sync
								// and integrity are Valid; for example, Sync Valid with Integrity
								// not Valid raises ClientUpdateRequired.
								ZalteLorClient.State state = ctx.ClientUpdateReader.GetState();

								if (state.Sync == SyncState.Unknown)
									return;

								if (state.Sync == SyncState.Valid && state.Integrity == IntegrityState.Valid)
									return;

								Logger.Log(LogLevel.Debug, "Client update available. Raising internal signal.");
								ctx.ClientUpdateRequired.Raise();
							}
						)
					);
			}
		}

		public TreeNode<State> GetSomeSleep => new WaitNode<State>(TimeSpan.FromSeconds(0.5));

		public TreeNode<State> TryUpdateClient
		{
			get {
				// The update sequence is the first child. The failure sequence comes second, logs
				// a warning and raises ClientConfigureRequired, so a failed update leads to a
				// reconfiguration.
				Selector<State> retval = new Selector<State>("TryUpdateClient");

				Sequence<State> updateSequence = new Sequence<State>("Client update sequence");
				updateSequence.Add(TreeLog.MainTaskChanged("Updating client..."));
				updateSequence.Add(UpdateClientBehaviors.Create());
				updateSequence.Add(TreeLog.Debug("Client update OK"));
				retval.Add(updateSequence);

				Sequence<State> failureSequence = new Sequence<State>("Client update failure");
				failureSequence.Add(TreeLog.Warning("Client update failure"));
				failureSequence.Add(SignalHelper.RaiseAction("ClientConfigureRequired", (State ctx) => ctx.ClientConfigureRequired));
				retval.Add(failureSequence);

				return retval;
			}
		}

		HttpClientConfiguration _apiHttpConfiguration;
		private HttpClientConfiguration ApiHttpConfiguration
		{
			get {
				// The configuration is fetched from the cloud API locale on first use and reused
				// after that. A null result is fetched again on the next get.
				HttpClientConfiguration retval = _apiHttpConfiguration ?? Locales.Instance.CloudApi.GetApiHttpConfig();
				_apiHttpConfiguration = retval;
				return retval;
			}
		}

		private TreeNode<State> AnnounceToServer {
			get {
				return new ActionNode<State>("AnnounceToServer", (State ctx) => {
					// HARDWARE ID AUTOCONFIGURATION
					FactoryBinder.Frontend.OnMainTaskChanged("Announcing to server...");

					// PHASE 0 - CLIENT INITIALIZATION
					AnnounceClientRequest request = new AnnounceClientRequest();
					ApiAnswer<AnnounceClientResult> response;
					// The request carries hardware, OS and user details along with the
					// autoconfiguration token. The version is read from the ZenvoNorClient
					// assembly.
					request.HardwareId = ZenvoNorClient.HardwareId;
					request.AutoconfToken = Autoconfigure.Instance.RawAutoconfToken;
					request.ClientVersion = typeof(ZenvoNorClient).Assembly.GetName().Version.ToString();
					request.MachineName = Environment.MachineName;
					request.CpuInfo = FactoryBinder.OS.GetCPUInfo();
					request.RamInfo = FactoryBinder.OS.GetRAMInfo();
					request.GpuInfo = FactoryBinder.OS.GetGPUInfo();
					request.OsEdition = FactoryBinder.OS.GetOSEdition();
					request.OsVersion = FactoryBinder.OS.GetOSVersion();
					request.OsLanguage = FactoryBinder.OS.GetOSLanguage();
					request.OsTimezone = FactoryBinder.OS.GetOSTimezone();
					request.LoggedUser = FactoryBinder.OS.GetLoggedUser();

					// HTTPREQUEST
					response = request.Send(ApiHttpConfiguration, ctx.HttpRequestGeneralCancelToken.Token).Result;
					// The send blocks on .Result, and every answer, successful or not, is tracked
					// before it is checked.
					ctx.TrackServerApiCall(response);

					// On failure, ServerId is cleared, so LicenceHelper.ValidateProgramLicence
					// skips Ok and Temporary licences until a later announce succeeds.
					if (!response.Success)
					{
						Logger.Log(LogLevel.Warning, "Failed to announce to server:");
						LoggerExtensions.Log(LogLevel.Warning, response);
						ctx.ServerId = null; // Forget any previously announced server id
						return;
					}

					// Unknown value??
					if (response.Data.Status != AnnounceClientResult.StatusEnum.Ok)
					{
						Logger.Log(LogLevel.Warning, "Failed to announce to server: " + response.Data.Status);
					}

					// A non-Ok status is only logged. The returned ServerUUID is stored either way
					// and becomes the server id passed to the licence check.
					ctx.ServerId = response.Data.ServerUUID;
				});
			}
		}

		private TreeNode<State> TryDownloadConfig
		{
			get {
				return new ActionNode<State>("TryDownloadConfig",
					(State ctx) => {
						// The attempt is shown one-based: with NumDownloadConfigAttempts at 0, it
						// reads attempt 1 of MaxDownloadConfigAttempts.
						FactoryBinder.Frontend.OnSubTaskChanged(
							"Downloading configuration (attempt {0}/{1})",
							ctx.NumDownloadConfigAttempts + 1,
							ConfigBehaviors.MaxDownloadConfigAttempts
						);

						GetClientConfigRequest configRequest = new GetClientConfigRequest();
						configRequest.HardwareId = HardwareIdManager.ComputeHardwareId();
						ApiAnswer<GetClientConfigResult> configAnswer = configRequest.Send(ApiHttpConfiguration, ctx.HttpRequestGeneralCancelToken.Token).Result;
						// The answer's data becomes ctx.PendingServerConfig. Only a successful
						// answer is marked Online and has its program arguments normalised.
						ctx.PendingServerConfig = configAnswer.Data;

						if (configAnswer.Success)
						{
							ctx.PendingServerConfig.Online = true;
							foreach (GetClientConfigResult.Program program in ctx.PendingServerConfig.Programs)
							{
								// An argument string that is a single space is replaced with an
								// empty string.
								if (program.Arguments == " ")
									program.Arguments = "";
							}
						}

						ctx.TrackServerApiCall(configAnswer);

						if (!configAnswer.Success)
						{
							Logger.Log(LogLevel.Warning, "Failed to get config from server:");
							LoggerExtensions.Log(LogLevel.Warning, configAnswer);
							// Failure ends in an exception here, while the other server actions in
							// this class only log and return.
							throw new Exception("Server returned failure: " + configAnswer.Message);
						}
					}
				);
			}
		}

		private TreeNode<State> RequestGroupShutdown
		{
			get {
				return new ActionNode<State>(
					"RequestGroupShutdown",
					(State ctx) => {
						ShutdownDeviceGroupRequest shutdownRequest = new ShutdownDeviceGroupRequest();
						shutdownRequest.HardwareId = ZenvoNorClient.HardwareId;
						shutdownRequest.DeviceGroupHash = ctx.ActiveServerConfig.ShutdownDeviceGroupHash;
						ApiAnswer<ShutdownDeviceGroupResult> shutdownAnswer = shutdownRequest.Send(ApiHttpConfiguration, ctx.HttpRequestGeneralCancelToken.Token).Result;

						ctx.TrackServerApiCall(shutdownAnswer);

						if (!shutdownAnswer.Success)
						{
							Logger.Log(LogLevel.Warning, "Failed to request group shutdown:");
							LoggerExtensions.Log(LogLevel.Warning, shutdownAnswer);
							return;
						}
					}
				);
			}
		}



		public TreeNode<State> StartServerApiThread
		{
			get {
				Sequence<State> retval = new Sequence<State>("StartServerApiThread");
				retval.Add(TreeLog.Debug("Starting server API manager..."));
				retval.Add(TreeLog.MainTaskChanged("Connecting to server..."));
				retval.Add(new ActionNode<State>("StartServerApiThread", (State ctx) => {
						// The manager shares the general cancellation token, and Context is
						// assigned before Start. The root's ServerApiManagerRunning check decides
						// whether this branch is entered.
						ctx.ServerApiManager = new ServerApiManager(ctx.HttpRequestGeneralCancelToken.Token);
						ctx.ServerApiManager.Context = ctx;
						ctx.ServerApiManager.Start();
					}));
				return retval;
			}
		}


	}
}
