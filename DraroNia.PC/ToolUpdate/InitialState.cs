using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC.ToolUpdate
{
	public sealed class InitialState : IUpdateState
	{
		public static readonly IUpdateState Instance = new InitialState();

		private InitialState()
		{
		}

		public async Task<Fallible<IUpdateState>> Run(UpdateController controller, CancellationToken token)
		{
			if (controller == null)
			{
				throw new ArgumentNullException("controller");
			}

			"preamble".G();

			controller.UpdateStatus(UpdateStatus.CollectingData);

			var serial = controller.Serial;

			if (string.IsNullOrWhiteSpace(serial))
			{
				await controller.Fail(ErrorCode.SerialNotRead, "Couldn't get serial number, got {0}", serial);
				return FallibleExtensions.Success<IUpdateState>(null);
			}

			var tempFile = Path.Combine(Path.GetTempPath(), "884prova.cks");

			await Task.Run(() =>
			{
				string fileContents = GetFileContents(controller);
				File.WriteAllText(tempFile, fileContents);
			}, token);

			"run".G();

			return new CreateRequestState(tempFile);
		}

		private static string GetFileContents(UpdateController controller)
		{
			var epochTime = GetEpochTime();
			string countryCode = string.Empty;
			string deviceName = (controller.IsMini ? "884-MINI" : "884");

			return $"BI{deviceName}|{controller.Serial}||{epochTime}|{countryCode}";
		}

		private static long GetEpochTime()
		{
			var nowUtc = DateTime.Now.ToUniversalTime();

			return (nowUtc.Ticks - 621355968000000000L) / TimeSpan.TicksPerSecond;
		}
	}
}
