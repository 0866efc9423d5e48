using DraroNia.Portable.ADT.Fallible;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC.ToolUpdate
{
	public sealed class CreateRequestState : IUpdateState
	{
		private readonly string tempFile;

		public CreateRequestState(string tempFile)
		{
			this.tempFile = tempFile;
		}

		public Task<Fallible<IUpdateState>> Run(UpdateController controller, CancellationToken token)
		{
			controller.UpdateStatus(UpdateStatus.SendingRequest);

			return UpdateStateExtensions.UploadFileRoundtrip("download/new_request", tempFile)
					.Select<string, IUpdateState>(requestId =>
									{
										return FallibleExtensions.Success<IUpdateState>(new DownloadState(requestId));
									});
		}
	}
}
