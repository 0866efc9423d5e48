/*
 * Installs an update on the cloning tool from a byte array that should hold a ZIP archive. Each
 * entry is extracted to a temp file and copied into the device's root directory, which is found
 * from the controller's serial number. The code then waits for the device to restart and remove
 * the file, either after every entry or only after the last one. If the bytes are not a ZIP, they
 * are read as UTF-8 server error text and reported through controller.Fail. Progress and errors go
 * to the controller. Run itself finishes with a successful result carrying no next state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.PC.Native;
using DraroNia.PC.Serial;
using DraroNia.Portable;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.Messages.Subtypes;
using DraroNia.Portable.Properties;
using DraroNia.Portable.Serial.Connections;

namespace DraroNia.PC.ToolUpdate {
	public sealed class UpdateDeviceState : IUpdateState {
		private readonly byte[] stream;
		/// <summary>
		/// Matches server error text of the form "digits|message" at the end of the input. For
		/// "404|Not found", group 1 is "404" and group 2 is "Not found". The digits may be empty.
		/// </summary>
		private static readonly Regex ErrorRegex = new Regex(@"([0-9]*)\|(.+)$");

		/// <summary>
		/// WithReboots waits for a device restart after each file. WithPK sends a PK message first
		/// and waits only after the last file.
		/// </summary>
		private enum DeviceUpdateMethod {
			WithReboots,
			WithPK,
		}

		public UpdateDeviceState(byte[] stream) {
			if(stream == null) {
				throw new ArgumentNullException("stream");
			}
			this.stream = stream;
		}

		public async Task<Fallible<IUpdateState>> Run(UpdateController controller, CancellationToken token) {
			if(controller == null) {
				throw new ArgumentNullException("controller");
			}

			Logger.D(LogTag.ToolUpdate, "Opening archive");
			controller.UpdateStatus(UpdateStatus.StartingCopy);
			Tuple<ErrorCode, string> failure = null;
			using(var ms = new MemoryStream(stream)) {
				try {
					// The ZipArchive constructor throws InvalidDataException when the bytes are
					// not a valid archive, which sends control to the error-text branch below.
					var archive = new ZipArchive(ms);
					var entries = archive.Entries;
					// A null entry list counts as completed without any copying. A false result
					// from CopyEntries means it has already called controller.Fail.
					if(entries == null || await CopyEntries(controller, entries, token)) {
						controller.UpdateStatus(UpdateStatus.UpdateCompleted);
					}
				} catch(InvalidDataException) {
					var res = Encoding.UTF8.GetString(stream);
					Logger.D(LogTag.ToolUpdate, "Not a ZIP: {0}", res.ToLiteralString());
					if(ErrorRegex.IsMatch(res)) {
						var match = ErrorRegex.Match(res);
						if(match.Groups.Count >= 2) {
							var groupNumber = match.Groups[1];
							var groupString = match.Groups[2];
							failure = Tuple.Create(
								ErrorCode.IOError,
								string.Format(Loc.Error__0__from_server___1_, groupNumber, groupString)
							);
						} else {
							failure = Tuple.Create(
								ErrorCode.FunctionArgRejected,
								string.Format("Invalid data: {0}", res.ToLiteralString())
							);
						}
					} else {
						failure = Tuple.Create(
							ErrorCode.FunctionArgRejected,
							string.Format("Invalid data: {0}", res.ToLiteralString())
						);
					}
				}

				// The failure is reported outside the catch block, because awaiting inside a catch
				// is not allowed in older C# versions.
				if(failure != null) {
					await controller.Fail(failure.Item1, failure.Item2);
				}

				return FallibleExtensions.Success<IUpdateState>(null);
			}
		}

		private static async Task<bool> CopyEntries(UpdateController controller, IReadOnlyList<ZipArchiveEntry> entries, CancellationToken token) {
			if(entries == null) {
				throw new ArgumentNullException("entries");
			}

			var updateMethod = controller.IsMini ? DeviceUpdateMethod.WithPK : DeviceUpdateMethod.WithReboots;

			// The serial connection is used here only to send PK. File copies go through the
			// device's root directory.
			var port = NativeSerialMethods.TryGetConnectionFromSerial(controller.Serial);
			if(port == null) {
				await controller.Fail(ErrorCode.IOError, Loc.Cannot_connect_to_the_cloning_tool);
				return false;
			}
			if(updateMethod == DeviceUpdateMethod.WithPK) {
				if(!await SendPK(port, token)) {
					await controller.Fail(ErrorCode.CommandFailed, @"Error in sending PK");
					return false;
				}
			}

			for(var i = 0; i < entries.Count; i++) {
				// Each entry gets up to six attempts (tries 5 down to 0). An IOException marks the
				// status as Error and retries the whole entry, including re-extraction. On the
				// last attempt the exception is rethrown. Success or a false result leaves the
				// retry loop.
				for(var tries = 5; tries >= 0; tries--) {
					try {
						if(!await CopyEntry(controller, entries[i], i, entries.Count, token, updateMethod)) {
							return false;
						}
					} catch(IOException ex) {
						Logger.D(LogTag.ToolUpdate, ex);
						controller.UpdateStatus(UpdateStatus.Error);
						if(tries == 0) {
							throw;
						}
						continue;
					}
					break;
				}
			}
			return true;
		}

		private static async Task<bool> CopyEntry(UpdateController controller, ZipArchiveEntry entry, int i, int count, CancellationToken token, DeviceUpdateMethod updateMethod) {
			if(controller == null) {
				throw new ArgumentNullException("controller");
			}
			if(entry == null) {
				throw new ArgumentNullException("entry");
			}

			Logger.I(LogTag.ToolUpdate, "Found {0}", entry);
			// Copying fills the range from 24% to 100%, split evenly across entries. With i=1 and
			// count=4, start is 24+19=43 and end is 62. The last entry always ends at 100.
			var startPercent = 24.0 + 76.0 * i / count;
			var endPercent = 24.0 + 76.0 * (i + 1) / count;
			controller.UpdateStatus(UpdateStatus.CopyingFiles, startPercent);
			// Debug builds only simulate the copy with a five-second delay and touch neither the
			// device nor temp files.
			if(VersionInfo.IsDebug) {
				await Task.Delay(5000, token);
				controller.UpdateStatus(UpdateStatus.WaitingForDeviceReboot, endPercent);
			} else {
				var source = await ExtractToTempFile(entry);
				var rootDir = NativeSerialMethods.TryGetRootFromSerial(controller.Serial);
				if(rootDir == null) {
					await controller.Fail(ErrorCode.IOError, Loc.Cannot_connect_to_the_cloning_tool);
					return false;
				}
				await CopyFileToDevice(source, rootDir.FullName, token);
				// Even in WithPK mode the last file still waits for a restart, so completion is
				// reported only after the device has taken the update.
				if(updateMethod == DeviceUpdateMethod.WithReboots || i == count - 1) {
					controller.UpdateStatus(UpdateStatus.WaitingForDeviceReboot, endPercent);
					await WaitRestart(controller, Path.GetFileName(source), token);
				}
				// Deleting the temp file is best effort. A failure is only logged so that it
				// cannot abort the update.
				try {
					File.Delete(source);
				} catch(Exception ex) {
					Logger.D(LogTag.ToolUpdate, ex);
				}
				token.ThrowIfCancellationRequested();
			}
			// A half-second pause separates consecutive entries and also honours cancellation.
			await Task.Delay(500, token);
			return true;
		}

		private static async Task<bool> SendPK(IPCConnection port, CancellationToken token) {
			// PK is sent only to KeyME devices. Any other device type, or a null port, counts as a
			// failed send.
			if(port == null || port.Type != DeviceType.KeyME) {
				return false;
			}
			return !(await port.WriteMessageRetryAsync(token, new PK(), 5, true)).IsFailure;
		}

		private static async Task<string> ExtractToTempFile(ZipArchiveEntry entry) {
			if(entry == null) {
				throw new ArgumentNullException("entry");
			}

			// Only the entry's file name is used, so archive folders are flattened and an existing
			// temp file with that name is overwritten by File.Create.
			var source = Path.Combine(Path.GetTempPath(), entry.Name);
			Logger.D(LogTag.ToolUpdate, "Writing to {0}", source);
			using(var entryStream = entry.Open()) {
				Logger.D(LogTag.ToolUpdate, "Opened source: {0}", entry);
				using(var tempStream = File.Create(source)) {
					await entryStream.CopyToAsync(tempStream);
				}
			}
			return source;
		}

		private static async Task CopyFileToDevice(string source, string destinationDirectory, CancellationToken token) {
			if(source == null) {
				throw new ArgumentNullException("source");
			}
			if(destinationDirectory == null) {
				throw new ArgumentNullException("destinationDirectory");
			}

			try {
				var destpath = Path.Combine(destinationDirectory, Path.GetFileName(source));
				Logger.D(LogTag.ToolUpdate, "Opened destination: {0}", destpath);
				// The blocking copy runs on the thread pool and overwrites any same-named file on
				// the device. Cancellation is checked only after the copy finishes.
				await Task.Run(() => File.Copy(source, destpath, true));
				Logger.D(LogTag.ToolUpdate, "Written");
				token.ThrowIfCancellationRequested();
			} finally {
				Logger.D(LogTag.ToolUpdate, "Closed");
			}
		}

		private static Task WaitRestart(UpdateController controller, string filename, CancellationToken token) {
			return Task.Run(() => {
				// Polls every 100 ms until the device root exists again and the copied file is
				// gone, meaning the device has consumed it. Lookup or file-system exceptions are
				// logged and polling continues. Cancellation ends the loop by throwing
				// OperationCanceledException.
				while(true) {
					token.ThrowIfCancellationRequested();
					Thread.Sleep(100);
					try {
						var device = NativeSerialMethods.TryGetRootFromSerial(controller.Serial);
						if(device == null) {
							continue;
						}
						var portOpened = device.Exists;
						var fileExists = File.Exists(Path.Combine(device.FullName, filename));
						if(portOpened && !fileExists) {
							break;
						}
					} catch(Exception ex) {
						Logger.D(LogTag.ToolUpdate, ex);
					}
				}
				Logger.D(LogTag.ToolUpdate, "Device restarted");
			}, token);
		}
	}
}
