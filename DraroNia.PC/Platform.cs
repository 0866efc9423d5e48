using System;
using System.IO;

namespace DraroNia.PC
{
	public static class Platform
	{
		public static readonly FinePlatformId Value;

		static Platform()
		{
			Value = GetPlatformId();
		}

		private static FinePlatformId GetPlatformId()
		{
			PlatformID p = Environment.OSVersion.Platform;
			switch (p)
			{
				case PlatformID.Unix:
					break;
				case PlatformID.MacOSX:
					return FinePlatformId.MacOSX;
				default:
					if ((int)p != 128)
					{
						return FinePlatformId.Windows;
					}

					break;
			}

			if (Directory.Exists("/Applications") &&
					Directory.Exists("/System") &&
					Directory.Exists("/Users") &&
					Directory.Exists("/Volumes"))
			{
				return FinePlatformId.MacOSX;
			}

			return FinePlatformId.Linux;
		}

		public enum FinePlatformId
		{
			Windows,
			Linux,
			MacOSX
		}
	}
}
