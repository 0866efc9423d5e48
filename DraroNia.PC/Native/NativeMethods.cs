/*
 * Reads the Internet Explorer user-agent string through urlmon and builds a readable Windows name
 * from two values under the HKLM CurrentVersion registry key. Registry reads go through one helper
 * that falls back to text instead of throwing, so FriendlyOSName always yields a string.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using DraroNia.Portable.ADT.Maybe;
using DraroNia.Portable.Extensions;

namespace DraroNia.PC.Native {
    public static class NativeMethods {
        [DllImport("urlmon.dll", ExactSpelling = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        [SecurityCritical]
        private static extern int ObtainUserAgentString(int option, StringBuilder buffer, ref uint size);

        public static string GetUserAgent() {
            // The 1024-character buffer size is passed by reference so the native call can update
            // it. Any nonzero return code is treated as failure and gives an empty string rather
            // than partial buffer contents.
            uint size = 1024;
            var builder = new StringBuilder((int) size);
            var ret = ObtainUserAgentString(0, builder, ref size);
            if(ret != 0) {
                return string.Empty;
            }
            return builder.ToString();
        }

        private static string HKLM_GetString(string path, string key) {
            try {
                // A missing subkey or a value that is not a string ends the Maybe chain, and
                // OrElse then supplies string.Empty.
                return Registry.LocalMachine.OpenSubKey(path).ToMaybe()
                               .SelectMany(rk => rk.GetValue(key).MaybeAs<string>(), (rk, retval) => retval)
                               .OrElse(() => string.Empty);
            } catch(Exception ex) {
                return ex.Message;
            }
        }

        public static string FriendlyOSName {
            get {
                var ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                var CSDVersion = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");

                if(string.IsNullOrEmpty(ProductName)) {
                    // With no ProductName, only the service-pack text is returned. It may be
                    // empty.
                    return CSDVersion ?? string.Empty;
                }

                var sb = new StringBuilder();
                // The "Microsoft " prefix is added only when it is missing. For example,
                // ProductName "Windows 7 Professional" with CSDVersion "Service Pack 1" gives
                // "Microsoft Windows 7 Professional Service Pack 1".
                if(!ProductName.StartsWith("Microsoft", StringComparison.Ordinal))
                    sb.Append(@"Microsoft ");
                sb.Append(ProductName);
                if(!string.IsNullOrEmpty(CSDVersion))
                    sb.Append(' ').Append(CSDVersion);
                return sb.ToString();
            }
        }
    }
}
