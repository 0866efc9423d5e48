/*
 * Tests of the PC side: TokenUtils storage, serial numbers read from a unit's ULTEGRA.ID, failures
 * from serial ports through SerialController and PCSerialPort, log rotation, coded messages and
 * log upload, and a text for each update status. LoggingTests reads what the stub server prints to
 * find the uploaded log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.PC;
using DraroNia.PC.Native;
using DraroNia.PC.ToolUpdate;
using DraroNia.Portable.Log;
using DraroNia.Portable.Serial.Connections;
using Xunit;
using PCSerialPort = DraroNia.PC.Serial.AppDomain.PCSerialPort;
using SerialController = DraroNia.PC.Serial.AppDomain.SerialController;

namespace DraroNia.Tests
{
    public class TokenTests
    {
        [Fact]
        public void StoredTokenIsRetrievedUntilCleared()
        {
            TokenUtils.Store("abc.def");
            Assert.Equal("abc.def", TokenUtils.Retrieve().OrElse(() => null));

            TokenUtils.Clear();
            Assert.True(TokenUtils.Retrieve().IsFailure);
        }
    }

    public class SerialNumberTests
    {
        /// <summary>
        /// Serials shorter than eleven digits are padded with zeros after their fifth digit:
        /// 1234567 becomes 12345, then 0000, then 67, and 1234567890 gets one zero; six digits come
        /// back as they are, and text with no serial gives null.
        /// </summary>
        [Theory]
        [InlineData("SN: 1234567", "12345000067")]
        [InlineData("SN: 1234567890", "12345067890")]
        [InlineData("SN: 12345678901", "12345678901")]
        [InlineData("SN: 123456", "123456")]
        [InlineData("no serial here", null)]
        public void SerialIsReadFromUltegraIdAndPaddedToEleven(string content, string expected)
        {
            // The unit is named as a drive root is: a name that resolves from the current folder,
            // ending with a separator.
            var parent = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            var previous = Environment.CurrentDirectory;
            try
            {
                // The unit's path is relative, so it resolves inside the fresh temporary folder;
                // the finally restores the process-wide current folder and deletes that folder
                // even when an assertion fails.
                Environment.CurrentDirectory = parent.FullName;
                Directory.CreateDirectory("unit");
                File.WriteAllText(Path.Combine("unit", "ULTEGRA.ID"), content);

                Assert.Equal(expected, NativeSerialMethods.GetSerialNumber(new DirectoryInfo("unit" + Path.DirectorySeparatorChar)));
                File.Delete(Path.Combine("unit", "ULTEGRA.ID"));
                // Once the file is deleted the same unit gives null, so a missing file is not an
                // error.
                Assert.Null(NativeSerialMethods.GetSerialNumber(new DirectoryInfo("unit" + Path.DirectorySeparatorChar)));
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                parent.Delete(true);
            }
        }
    }

    public class SerialDomainTests
    {
        [Fact]
        public async Task PortsLiveInTheSerialDomainAndFailuresComeBackAsResults()
        {
            // A random name under /dev makes sure no real device answers, so every open of this
            // port fails.
            var port = "/dev/draronia-missing-" + Guid.NewGuid().ToString("N");

            SerialController.SetReadTimeout(port, 1234);
            Assert.Equal(1234, SerialController.GetReadTimeout(port).OrElse(() => -1));

            var read = await SerialController.ReadAsync(port, new byte[4], 0, 4, CancellationToken.None);
            Assert.True(read.IsFailure);
            var write = await SerialController.WriteAsync(port, new byte[1], 0, 1, CancellationToken.None, false);
            Assert.True(write.IsFailure);

            // The tool's connection passes the failures on, rather than a success or 0 bytes read.
            var connection = new PCSerialPort(port, "", DeviceType.Disk884);
            Assert.True((await connection.WriteAsync(new byte[1], 0, 1, CancellationToken.None, false)).IsFailure);
            Assert.True((await connection.ReadAsync(new byte[4], 0, 4, CancellationToken.None, false)).IsFailure);
            Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "DraroNia.PC");
        }
    }

    [Collection("server")]
    public class LoggingTests
    {
        private readonly StubServer server;

        public LoggingTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public async Task CodedErrorShowsOneMessageAndOldLogsAreZippedOrDeleted()
        {
            // Both files are written now, so only the timestamps in their names make one a day old
            // and the other eight days old.
            var logdir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DraroNia")).FullName;
            var recent = Path.Combine(logdir, string.Format("{0:yyyyMMdd-HHmmss}.log", DateTime.Now.AddDays(-1)));
            var old = Path.Combine(logdir, string.Format("{0:yyyyMMdd-HHmmss}.log.zip", DateTime.Now.AddDays(-8)));
            File.WriteAllText(recent, "yesterday");
            File.WriteAllText(old, "last month");

            var messages = new List<string>();
            PCLogging.SetupLogger("12345678901", (message, level) => messages.Add(message));

            // Setting up rotates the folder at once: yesterday's log is zipped beside itself and
            // removed, and the eight-day-old zip is deleted.
            Assert.False(File.Exists(recent));
            Assert.True(File.Exists(recent + ".zip"));
            Assert.False(File.Exists(old));

            await Logger.E(LogTag.Update, ErrorCode.SerialNotRead, "no serial {0}", 42);
            // Assert.Single with a value requires exactly one collected message, equal to the
            // coded text built from "no serial 42".
            Assert.Single(messages, ErrorCodeLocalization.Format(ErrorCode.SerialNotRead, "no serial 42"));

            // Info lines go to the light log, which Send log posts, also when the full log is off.
            PCLogging.LogToFileFull = false;
            Logger.I(LogTag.APP, "light line {0}", 7);
            Thread.Sleep(300);
            await PCLogging.SendLog("diagnostics", PCLogging.GetRequestData("12345678901"), new DraroNia.Portable.POD.ToolData("12345678901", "Disk884"));
            // The stub server prints each posted log after "Log received", so that line must hold
            // both the description and the info line.
            Assert.Contains(server.Output, l => l != null && l.StartsWith("Log received") && l.Contains("diagnostics") && l.Contains("light line 7"));
        }
    }

    public class UpdateStatusTests
    {
        [Fact]
        public void EveryStatusHasAText()
        {
            // Enum.GetValues covers each UpdateStatus, so a new status without a localized text
            // fails this test.
            foreach (UpdateStatus status in Enum.GetValues(typeof(UpdateStatus)))
            {
                Assert.False(string.IsNullOrWhiteSpace(status.ToLocalizedString()));
            }
        }
    }
}
