using DraroNia.Portable.Log;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC.ToolUpdate
{
	public sealed class UpdateController
	{
		public UpdateController(string serial, bool isMini)
		{
			this.Serial = serial;
			IsMini = isMini;
		}

		public string Serial { get; private set; }

		public bool IsMini { get; private set; }

		public async Task Update(CancellationToken token)
		{
			for (IUpdateState state = InitialState.Instance; state != null;)
			{
				Logger.D(LogTag.Update, "UpdateState: {0}", state.GetType());

				state = await (await state.Run(this, token))
									.Case(async (error, codes) =>
									{
										await Logger.E(LogTag.Update, codes, error);
										return InitialState.Instance;
									}, Task.FromResult);
			}
		}

		public void UpdateStatus(UpdateStatus status, double? maybePercent = null)
		{
			var percent = maybePercent ?? ((int)status);

			Logger.I(LogTag.Update, "Update status: {0} {1}", status, percent);

			var statusUpdate = StatusUpdate;

			if (statusUpdate != null)
			{
				statusUpdate(this, new StatusUpdateEventArgs(status, percent));
			}
		}

		public event EventHandler<StatusUpdateEventArgs> StatusUpdate;

		public async Task Fail(ErrorCode code, string format = null, params object[] args)
		{
			await Logger.E(LogTag.Update, code, format, args);
			var failure = Failure;
			if (failure != null)
			{
				failure(this, EventArgs.Empty);
			}
		}

		public event EventHandler Failure;
	}
}
