using DraroNia.Portable.ADT.Fallible;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC.ToolUpdate
{
	public sealed class DownloadSuccessState : IUpdateState
	{
		private readonly byte[] stream;
		private readonly string url;

		public DownloadSuccessState(string requestId, byte[] stream)
		{
			this.stream = stream;

			this.url = $"download/downloaded/{requestId}?completed=true";
		}

		public Task<Fallible<IUpdateState>> Run(UpdateController controller, CancellationToken token)
		{
			controller.UpdateStatus(UpdateStatus.SendingAcknowledgment);
			return UpdateStateExtensions.UpdateGetRoundtrip(url).Select<byte[], IUpdateState>(success =>
			{
				return FallibleExtensions.Success<IUpdateState>(new UpdateDeviceState(stream));
			});
		}
	}
}
