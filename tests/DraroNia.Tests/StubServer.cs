/*
 * Support code for running the client against a locally started stub server. StubServer launches
 * the stub as a child dotnet process and points the client's static HTTP and update endpoints at
 * it. It is shared through the "server" xUnit collection. FakeApplication and FakeControl stand in
 * for the application shell and the form controls that the UI controllers drive, and ErrorRecorder
 * captures user-facing log events while it is alive. The endpoints and default cultures are
 * process-wide statics, so these settings apply to every test in the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.PC.ToolUpdate;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Model;
using DraroNia.Portable.UI.Model.Controls;
using Xunit;

namespace DraroNia.Tests
{
    /// <summary>
    /// Starts stubs/DraroNiaServer on a free loopback port and points the client at it.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Lines arrive from the child's stdout on another thread, so every access to this list
        /// takes its lock.
        /// </summary>
        private readonly List<string> output = new List<string>();

        public StubServer()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "DraroNia.sln"))) root = root.Parent;
            // Searches every subfolder of bin and takes the first match; First throws if the stub
            // has not been built.
            var dll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "DraroNiaServer", "bin"), "DraroNiaServer.dll", SearchOption.AllDirectories).First();

            // Binding to port 0 makes the operating system pick a free loopback port. The listener
            // is stopped at once so the stub can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --urls http://127.0.0.1:{1}", dll, port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // e.Data is null once the stream closes, which is why the readiness check below skips
            // null lines.
            process.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();

            HttpClientExtensions.BaseAddress = new Uri(string.Format("http://127.0.0.1:{0}/", port));
            UpdateStateExtensions.Scheme = "http";
            UpdateStateExtensions.Server = "127.0.0.1";
            UpdateStateExtensions.Port = port;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en");

            // Waits at most 150 × 100 ms = 15 s for the stub to log "Now listening". If that line
            // never appears, the constructor returns anyway.
            for (var i = 0; i < 150 && !Output.Any(l => l != null && l.Contains("Now listening")); i++) Thread.Sleep(100);
        }

        public IEnumerable<string> Output
        {
            // Returns a copy, so callers can enumerate it while new lines keep arriving.
            get { lock (output) return output.ToList(); }
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// Tests marked with this collection share one StubServer, created before the first of them
    /// runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<StubServer>
    {
    }

    /// <summary>
    /// The program as the shared UI code sees it, keeping the token in memory.
    /// </summary>
    public sealed class FakeApplication : IApplication
    {
        /// <summary>
        /// While this is null, RetrieveToken returns a failure instead of a token.
        /// </summary>
        public string Token;
        public bool Remembered;
        /// <summary>
        /// Each page passed to NavigateToAsync, in call order.
        /// </summary>
        public readonly List<NavigationPage> Pages = new List<NavigationPage>();

        public string Lang => "en";

        public Task NavigateToAsync(NavigationPage page)
        {
            Pages.Add(page);
            return Task.FromResult(0);
        }

        public Fallible<string> RetrieveToken() => Token == null ? FallibleExtensions.Failure<string>("No token") : Token.Success();

        public void StoreToken(string token, bool remember)
        {
            Token = token;
            Remembered = remember;
        }
    }

    /// <summary>
    /// One control of a form, for the controllers that the pages wire to their WPF controls.
    /// </summary>
    public sealed class FakeControl : IHintedTextBox, IButton, ICheckBox, ILabel
    {
        /// <summary>
        /// The empty delegates let the events be raised without null checks.
        /// </summary>
        public event EventHandler MouseDown = delegate { };
        public event EventHandler MouseUp = delegate { };
        public event EventHandler Click = delegate { };
        public event EventHandler<string> TextChanged = delegate { };
        public event EventHandler Enter = delegate { };
        public event EventHandler Next = delegate { };

        public bool IsEnabled { get; set; } = true;
        public bool BoolVisibility { get; set; } = true;
        public int MarginRight { set { } }
        public string Text { get; set; }
        /// <summary>
        /// True while Text is null or empty.
        /// </summary>
        public bool IsDefault => string.IsNullOrEmpty(Text);
        public bool? IsChecked { get; set; }
        public string Tag => null;

        public void FocusText() { }
        public void SetForegroundColor(byte a, byte r, byte g, byte b) { }
        public void SetBackgroundColor(byte a, byte r, byte g, byte b) { }
        public void RaiseClick() => Click(this, EventArgs.Empty);
    }

    /// <summary>
    /// The coded errors logged while it lives: what the user would see in a message box.
    /// </summary>
    public sealed class ErrorRecorder : IDisposable
    {
        public readonly List<LogEventArgs> Errors = new List<LogEventArgs>();

        public ErrorRecorder()
        {
            // This subscribes to a static event, so the recorder keeps collecting until Dispose
            // removes the handler.
            Logger.UserLogging += Record;
        }

        private Task Record(object sender, LogEventArgs e)
        {
            lock (Errors) Errors.Add(e);
            return Task.FromResult(0);
        }

        public void Dispose() => Logger.UserLogging -= Record;
    }
}
