using System;

namespace DraroNia.PC.ToolUpdate
{
	public sealed class StatusUpdateEventArgs : EventArgs
	{
		public UpdateStatus Status
		{
			get;
			private set;
		}

		public double Percent
		{
			get;
			private set;
		}

		public StatusUpdateEventArgs(UpdateStatus status, double percent)
		{
			Percent = percent;
			Status = status;
		}

		public override string ToString()
			=> string.Format("[StatusUpdateEventArgs Status: {0} Percent: {1}", Status, Percent);
	}
}
