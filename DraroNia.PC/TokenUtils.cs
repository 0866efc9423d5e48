using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.PC.Properties;
using System.Security.Cryptography;
using System.Text;

namespace DraroNia.PC
{
	public static class TokenUtils
	{
		public static void Store(string token)
		{
			var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token.PadRight(32)), null, DataProtectionScope.CurrentUser);
			Settings.Default.UserToken = bytes.ToHexStringSpaceless();
			Settings.Default.Save();
		}

		public static Fallible<string> Retrieve()
		{
			var bytes = Settings.Default.UserToken.FromHexString();
			if (bytes.Length == 0)
			{
				return FallibleExtensions.Failure<string>("Empty token");
			}

			try
			{
				byte[] tokenBytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
				string token = Encoding.UTF8.GetString(tokenBytes).Trim();

				return string.IsNullOrWhiteSpace(token) ? FallibleExtensions.Failure<string>("Null or whitespace token") : FallibleExtensions.Success(token);
			}
			catch (CryptographicException e)
			{
				Logger.E(LogTag.Exception, e);
				return FallibleExtensions.Failure<string>("Cryptographic exception");
			}
		}

		public static void Clear()
		{
			Settings.Default.UserToken = string.Empty;
			Settings.Default.Save();
		}
	}
}
