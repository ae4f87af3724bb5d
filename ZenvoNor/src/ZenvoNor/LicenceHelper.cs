/*
 * Keeps one licence file per licence pool on disk in step with the licence status the server
 * reports for each program. ValidateProgramLicence dispatches on that status. Ok or Temporary,
 * given a server id in State, leads to VerifyAndUpdateLocalLicence, which reads the local file,
 * checks it with the Ulice3 verifier, compares its expiration with the server's and calls
 * FetchLicence when they differ; FetchLicence downloads the licence and SaveLicence base64-decodes
 * and writes it. Revoked or expired statuses delete the file instead. File errors are caught and
 * logged, and licence failures are shown as a frontend sub-task message.
 */
using PelraNo;
using Belsavan.HttpLibrary;
using System.IO;
using Utils;
using System.Threading;
using Utils.Logging;
using System;
using Newtonsoft.Json;
using Ulice3.LicencingCore;
using ZenvoNor.ServerApi;
using Factory;

namespace ZenvoNor
{
	static class LicenceHelper
	{
		static string GetLicenceFilePath(int licencePoolId)
		{
			// One file per pool, e.g. pool 42 maps to
			// <CommonApplicationData>\Belsavan\licences\42.dat.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belsavan", "licences", licencePoolId + ".dat");
		}

		static HttpClientConfiguration _apiHttpConfiguration;
		private static HttpClientConfiguration ApiHttpConfiguration
		{
			get {
				// This works like the behaviour tree's lazy cache, but it is static, so one
				// configuration is shared by every caller of this class.
				HttpClientConfiguration retval = _apiHttpConfiguration ?? Locales.Instance.CloudApi.GetApiHttpConfig();
				_apiHttpConfiguration = retval;
				return retval;
			}
		}

		/// <summary>
		/// The method returns early with a warning when the program has no licence info.
		/// NoLicencePool is accepted silently, and any status outside the listed ones is logged as
		/// unknown.
		/// </summary>
		public static void ValidateProgramLicence(State ctx, GetClientConfigResult.Program program)
		{
			if (program.LicenceInfo == null)
			{
				Logger.Log(LogLevel.Warning, "Missing licence information for program {0}", program.PrettyString());
				return;
			}

			switch (program.LicenceInfo.LicenceStatus)
			{
				case LicenceStatusEnum.Ok:
				case LicenceStatusEnum.Temporary:
					// ServerId is an input to LicenceCheck, so without it neither a check nor a
					// download is attempted.
					if (string.IsNullOrWhiteSpace(ctx.ServerId))
					{
						Logger.Log(LogLevel.Error, "Cannot validate licence: missing server id");
						return;
					}

					VerifyAndUpdateLocalLicence(ctx, program);
					break;
				case LicenceStatusEnum.LicenceRevoked:
				case LicenceStatusEnum.LicenceExpired:
					DeleteLicence(program);
					break;
				case LicenceStatusEnum.NoLicence:
					Logger.Log(LogLevel.Warning, "No licence has been emitted for program {0}", program.PrettyString());
					break;
				case LicenceStatusEnum.Undefined:
					Logger.Log(LogLevel.Error, "Undefined licence status information for program {0}", program.PrettyString());
					break;
				// In this case, we don't want to display an error, but we actually can't really do anything
				case LicenceStatusEnum.NoLicencePool:
					break;
				default:
					Logger.Log(LogLevel.Error, "Unknown licence status for program {0}", program.PrettyString());
					break;
			}
		}

		#region Util methods
		private static void ReportSubTaskFailure(GetClientConfigResult.Program program, string reason)
		{
			FactoryBinder.Frontend.OnSubTaskChanged("ERROR: no licence for program {0}: {1}", program.PrettyString(), reason);
		}

		private static byte[] ReadLicence(int licencePoolId)
		{
			string licenceFilePath = GetLicenceFilePath(licencePoolId);

			try
			{
				// Any read error, including a missing file, is logged and becomes null, which
				// VerifyAndUpdateLocalLicence treats as needing a download.
				return File.ReadAllBytes(licenceFilePath);
			}
			catch(Exception ex)
			{
				Logger.Log(LogLevel.Error, "{0} : {1}", ex.GetType().Name, ex.Message);
				return null;
			}
		}

		private static void DeleteLicence(GetClientConfigResult.Program program)
		{
			// Without a pool id there is no file path, so only an error is logged. A file that is
			// already absent is left alone with no log.
			if(program.LicenceInfo.LicencePoolId.HasValue)
			{
				try
				{
					string licenceFilePath = GetLicenceFilePath(program.LicenceInfo.LicencePoolId.Value);
					if(File.Exists(licenceFilePath))
					{
						// The logged reason is the status name in lower case; for example,
						// LicenceExpired gives licenceexpired.
						string reason = program.LicenceInfo.LicenceStatus.ToString().ToLowerInvariant();
						Logger.Log(LogLevel.Info, "Deleting local licence file for program {0} (reason : {1})", program.PrettyString(), reason);
						File.Delete(licenceFilePath);
					}
				}
				catch(Exception e)
				{
					Logger.Log(LogLevel.Error, "Could not delete licence file for program {0}, {1} : {2}", program.PrettyString(), e.GetType().Name, e.Message);
				}
			}
			else
			{
				Logger.Log(LogLevel.Error, "Cannot delete licence for program {0}, missing licence pool id", program.PrettyString());
			}
		}
		#endregion

		// Compares the local licence file against program.LicenceInfo
		// And updates it from server in case it mismatches
		private static void VerifyAndUpdateLocalLicence(State ctx, GetClientConfigResult.Program program)
		{
			string msgHint = program.LicenceInfo.HasTemporaryLicence ? "(temporary) " : "";

			FactoryBinder.Frontend.OnSubTaskChanged("Checking local {0}licence for program {1}...", msgHint, program.PrettyString());
			Logger.Log(LogLevel.Info, "Checking local {0}licence for program {1}...", msgHint, program.PrettyString());

			// The check comes before ReadLicence because the pool id names the file. FetchLicence
			// and SaveLicence, reached only through here, read .Value without checking.
			if (!program.LicenceInfo.LicencePoolId.HasValue)
			{
				Logger.Log(LogLevel.Error, "Cannot check or update licence for program {0}, missing licence pool id", program.PrettyString());
				return;
			}
			
			byte[] licence = ReadLicence(program.LicenceInfo.LicencePoolId.Value);

			bool doUpdate;

			if (licence == null)
			{
				// Update required because no licence is available offline
				doUpdate = true;
			}
			else
			{
				// The verifier receives the raw file bytes, the server id and the pool id as a
				// string; for example, pool 42 is passed as "42".
				StatusEnum checkResult = LicencingCore.LicenceVerifier.LicenceCheck(licence, ctx.ServerId, program.LicenceInfo.LicencePoolId.Value.ToString());

				doUpdate = false;

				switch (checkResult)
				{
					case StatusEnum.STATUS_SUCCESS:
						// A licence that verifies is still replaced when its expiration differs
						// from the server's pool expiration, such as local 100 against remote 200.
						// A null remote value never equals the local long, so it always forces an
						// update.
						long licenceExpiration = new BelsavanLicence(licence).Content.ExpirationDate;
						long? remoteLicenceExpiration = program.LicenceInfo.LicencePoolExpirationTS;

						doUpdate = (licenceExpiration != remoteLicenceExpiration);
						break;
					// Any other status means we should update
					default:
						doUpdate = true;
						break;
				}

				// This is logged only when a local file existed, with the byte count given in
				// place of the content.
				Logger.Log(LogLevel.Info, "Ulice3: LicenceCheck(byte[{0}], {1}, {2}) returned {3} (update required : {4})",
					licence.Length, ctx.ServerId, program.LicenceInfo.LicencePoolId.Value, checkResult, doUpdate ? "yes" : "no");
			}

			if (doUpdate)
				FetchLicence(program, ctx.HttpRequestGeneralCancelToken.Token);
		}

		private static void FetchLicence(GetClientConfigResult.Program program, CancellationToken token)
		{
			string programName = program.PrettyString();
			string msgHint = program.LicenceInfo.HasTemporaryLicence ? "temporary " : "";

			FactoryBinder.Frontend.OnSubTaskChanged("Downloading {0}licence for program {1}...", msgHint, programName);
			Logger.Log(LogLevel.Info, "Fetching licence for program ID={0}, Name={1}", program.Id, programName);

			GetLicenceRequest req = new GetLicenceRequest();
			req.HardwareId = HardwareIdManager.ComputeHardwareId();
			req.LicencePoolId = program.LicenceInfo.LicencePoolId.Value;

			// The send blocks. A failed call logs and reports "Server error" without touching the
			// local file.
			ApiAnswer<GetLicenceResult> answer = req.Send(ApiHttpConfiguration, token).Result;

			if (!answer.Success)
			{
				Logger.Log(LogLevel.Error, "Failed to call GetLicence request:");
				LoggerExtensions.Log(LogLevel.Error, answer);
				ReportSubTaskFailure(program, "Server error");
				return;
			}

			switch (answer.Data.Status)
			{
				case GetLicenceResult.StatusEnum.Ok:
					// Only an Ok status writes the file, through SaveLicence.
					SaveLicence(program, answer.Data.Licence);
					break;
				// An expired licence means the time validity range of the device group or program language should be checked again
				// In the first case, the tree should further do a reconfiguration to recover a new value
				// In the second case, the tree should disable the program
				// In both cases, we should set the state
				case GetLicenceResult.StatusEnum.HasExpired:
				case GetLicenceResult.StatusEnum.Revoked:
					DeleteLicence(program);
					break;
				// These cases should be device config errors
				// And should normally not happen
				// However if they ever occur, the error should be reported
				case GetLicenceResult.StatusEnum.UnknownDevice:
				// UnknownDevice and any other status log an error and report the status name to
				// the frontend, leaving the local file unchanged.
				default:
					Logger.Log(LogLevel.Error, "Failed to download licence for program ID={0}, Name={1} and LicencePoolId={2}: {3}", program.Id, programName, program.LicenceInfo.LicencePoolId.Value, answer.Data.Status);
					ReportSubTaskFailure(program, answer.Data.Status.ToString());
					break;
			}

			// This body check runs after the switch, whatever the status, so a null or blank
			// licence body also logs and reports "Empty licence body".
			if (String.IsNullOrWhiteSpace(answer.Data.Licence))
			{
				Logger.Log(LogLevel.Error, "Failed to download licence for program ID={0}, Name={1} and LicencePoolId={2}: {3}", program.Id, programName, program.LicenceInfo.LicencePoolId.Value, "Licence data is NULL or an empty string");
				ReportSubTaskFailure(program, "Empty licence body");
				return;
			}
		}

		private static void SaveLicence(GetClientConfigResult.Program program, string licenceBase64)
		{
			string programName = program.PrettyString();
			string msgHint = program.LicenceInfo.HasTemporaryLicence ? "(temporary) " : "";
			FactoryBinder.Frontend.OnSubTaskChanged("Saving {0}licence for program {1}...", msgHint, programName);

			byte[] licenceBytes;

			try
			{
				// Invalid base64 stops here, before any directory or file is touched.
				licenceBytes = Convert.FromBase64String(licenceBase64);
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, "Failed to parse base64 licence for program ID={0}, Name={1} and LicencePoolId={2}:", program.Id, programName, program.LicenceInfo.LicencePoolId.Value);
				Logger.Log(LogLevel.Error, ex);
				ReportSubTaskFailure(program, "Invalid base64 value");
				return;
			}

			string licencePath = GetLicenceFilePath(program.LicenceInfo.LicencePoolId.Value);

            // Ensure the directory exists

            string directoryName = Path.GetDirectoryName(licencePath);

            try
			{
                // CreateDirectory does nothing when the folder already exists. If it throws, the
                // error is logged and the write below is still attempted, and that write reports
                // its own failure.
                Directory.CreateDirectory(directoryName);
			}
			catch (Exception ex)
			{
                Logger.Log(LogLevel.Error, "Could not create directory for file '" + licencePath + "'", ex);
            }


            try
			{
				// WriteAllBytes replaces any existing file for the pool.
				File.WriteAllBytes(licencePath, licenceBytes);
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, "Failed to write licence file for program ID={0}, Name={1} and LicencePoolId={2}:", program.Id, programName, program.LicenceInfo.LicencePoolId.Value);
				Logger.Log(LogLevel.Error, ex);
				ReportSubTaskFailure(program, "Failed to write licence on disk");
			}
		}
	}
}
