using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC.ToolUpdate
{
	public sealed class DownloadState : IUpdateState
	{
		private readonly string requestId;

		private readonly string downloadUrl;

		private readonly string errorUrl;

		public DownloadState(string requestId)
		{
			if (requestId == null)
			{
				throw new ArgumentNullException("requestId");
			}

			this.requestId = requestId;

			this.downloadUrl = "download/download/" + requestId;

			this.errorUrl = string.Format("download/downloaded/{0}?completed=true&error_message={{0}}", requestId);
		}

		public async Task<Fallible<IUpdateState>> Run(UpdateController controller, CancellationToken token)
		{
			controller.UpdateStatus(UpdateStatus.DownloadingUpdate);

			var result = await UpdateStateExtensions.UpdateGetRoundtrip(downloadUrl);
			return await result.Case(async (error, codes) =>
			{
				await UpdateStateExtensions.UpdateGetRoundtrip(string.Format(errorUrl, Uri.EscapeDataString(error)));
				return new Fallible<IUpdateState>(error, codes);
			}, content => Task.FromResult<Fallible<IUpdateState>>(new DownloadSuccessState(requestId, content)));
		}
	}
}
