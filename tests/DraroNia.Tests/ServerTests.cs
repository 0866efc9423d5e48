/*
 * End-to-end tests against the stub server: a tool update run to the point where the tool itself
 * is needed, an update request the server refuses, account registration, profile saving and login,
 * the cached list of models, exception reports, and the equality of a cloned User. The server
 * classes are in the "server" collection, so they share one StubServer and xUnit runs them one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.PC;
using DraroNia.PC.ToolUpdate;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.POD;
using DraroNia.Portable.Properties;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Controller;
using DraroNia.Portable.UI.Model;
using Xunit;

namespace DraroNia.Tests
{
    [Collection("server")]
    public class UpdateTests
    {
        /// <summary>
        /// Runs one update and returns the statuses in the order raised, whether Failure fired, and
        /// the errors the recorder caught during the run.
        /// </summary>
        private static async Task<Tuple<List<UpdateStatus>, bool, List<LogEventArgs>>> RunUpdate(string serial)
        {
            var statuses = new List<UpdateStatus>();
            var failed = false;
            var controller = new UpdateController(serial, false);
            controller.StatusUpdate += (s, e) => statuses.Add(e.Status);
            controller.Failure += (s, e) => failed = true;
            using (var recorder = new ErrorRecorder())
            {
                await controller.Update(CancellationToken.None);
                return Tuple.Create(statuses, failed, recorder.Errors);
            }
        }

        [Fact]
        public async Task UpdateSendsTheRequestFileAndFailsWithoutATool()
        {
            // Eleven digits match the stub server's pattern, so the request gets a zip and the run
            // reaches StartingCopy before failing on the missing tool.
            var run = await RunUpdate("12345678901");

            Assert.Equal(new List<UpdateStatus> { UpdateStatus.CollectingData, UpdateStatus.SendingRequest, UpdateStatus.DownloadingUpdate,
                UpdateStatus.SendingAcknowledgment, UpdateStatus.StartingCopy }, run.Item1.Take(5).ToList());
            Assert.Matches(@"^BI884\|12345678901\|\|\d+\|$", File.ReadAllText(Path.Combine(Path.GetTempPath(), "884prova.cks")));
            Assert.True(run.Item2);
            Assert.Contains(run.Item3, e => e.ErrorCode == ErrorCode.IOError && e.Message == Loc.Cannot_connect_to_the_cloning_tool);
            Assert.DoesNotContain(UpdateStatus.UpdateCompleted, run.Item1);
        }

        [Fact]
        public async Task RefusedRequestFailsWithTheServersText()
        {
            // A three-digit serial fails the stub's pattern, so it answers 2|Unknown device or
            // serial number, which comes back as the server error text with 2 and that message.
            var run = await RunUpdate("123");

            Assert.True(run.Item2);
            Assert.Contains(run.Item3, e => e.ErrorCode == ErrorCode.IOError && e.Message == string.Format(Loc.Error__0__from_server___1_, 2, "Unknown device or serial number"));
            Assert.DoesNotContain(UpdateStatus.CopyingFiles, run.Item1);
        }
    }

    [Collection("server")]
    public class AccountTests
    {
        private readonly StubServer server;

        public AccountTests(StubServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Registers a user and asks for a token; each SelectMany step runs only when the one
        /// before succeeded, and since the stub issues a token only for the session cookie set at
        /// registration, the round trips must carry cookies.
        /// </summary>
        private static async Task<FakeApplication> Register(string email)
        {
            var user = new User { Email = email, Password = "secret123", FirstName = "Ada", Company = "Acme" };
            var token = await "auth/local/register".PostJSONRoundtrip(user.ToJObject(), "en")
                .SelectMany(_ => "users/token".GetRoundtrip("en"), (_, json) => json)
                .SelectMany(json => json.TryGetToken(), (json, t) => t);
            // A failure at any step leaves Token null.
            return new FakeApplication { Token = token.OrElse(() => null) };
        }

        [Fact]
        public async Task RegisteredUsersProfileIsSavedWithoutTouchingAnUnsentPassword()
        {
            var app = await Register("ada@example.com");
            // The stub refuses a second registration of the same e-mail with 409, which arrives
            // here as FunctionArgRejected.
            var again = await "auth/local/register".PostJSONRoundtrip(new User { Email = "ada@example.com", Password = "x" }.ToJObject(), "en");
            Assert.Equal(ErrorCode.FunctionArgRejected, again.Case((e, c) => c, _ => null));
            var profile = (await UserController.GetUserDataAsync(app)).OrElse(() => null);
            Assert.Equal("Ada", profile.FirstName);
            // HasPassword is worked out by the server from the stored password, which the profile
            // itself never carries.
            Assert.True(profile.HasPassword);

            // Empty values are not sent: the password and the company stay as they are.
            profile.FirstName = "Ada L.";
            profile.Company = "";
            profile.Password = "";
            var saved = await "users/myprofile".PostJSONRoundtrip(profile.ToJObject(), "en", CancellationToken.None, app.Token, true);
            Assert.Equal("Ada L. Acme", saved.Select(json => json.FromJToken<User>()).Select(u => u.FirstName + " " + u.Company).OrElse(() => null));

            var login = new FakeApplication();
            var password = new FakeControl { Text = "secret123" };
            var remember = new FakeControl { IsChecked = true };
            // With remember checked the stored token is marked as remembered, and HOME is the only
            // page opened.
            await new EmailLoginController(login, this, new FakeControl { Text = "ada@example.com" }, password, new FakeControl(), remember, new FakeControl()).LoginAsync();
            Assert.NotNull(login.Token);
            Assert.True(login.Remembered);
            Assert.Equal(new List<NavigationPage> { NavigationPage.HOME }, login.Pages);
        }

        [Fact]
        public async Task EmptyPasswordIsRefusedBeforeAnyRequest()
        {
            var app = new FakeApplication();
            var button = new FakeControl();
            // The constructor alone ties the controller to the button, which the click below
            // relies on.
            new EmailLoginController(app, this, new FakeControl { Text = "nobody@example.com" }, new FakeControl(), button, new FakeControl(), new FakeControl());
            // The server's host logs a "Request starting" line per request, so an unchanged count
            // means no request was made.
            var requests = server.Output.Count(l => l != null && l.Contains("Request starting"));

            using (var recorder = new ErrorRecorder())
            {
                button.RaiseClick();
                Assert.Contains(recorder.Errors, e => e.ErrorCode == ErrorCode.CredentialProblem && e.Message == Loc.Fill_in_e_mail_and_password);
            }
            Assert.Empty(app.Pages);
            Assert.Equal(requests, server.Output.Count(l => l != null && l.Contains("Request starting")));
        }

        [Fact]
        public async Task ProfileNeedsAStoredAndValidToken()
        {
            var none = await UserController.GetUserDataAsync(new FakeApplication());
            Assert.Equal(ErrorCode.CredentialProblem, none.Case((e, c) => c, _ => null));

            // A token the stub never issued gets a 401, which arrives as UNAUTHENTICATED_CLIENT.
            var expired = await UserController.GetUserDataAsync(new FakeApplication { Token = "expired" });
            Assert.Equal(ErrorCode.UNAUTHENTICATED_CLIENT, expired.Case((e, c) => c, _ => null));
        }

        [Fact]
        public async Task ModelsAreFetchedOnce()
        {
            var first = (await BranolioToolExtensions.GetModelsCachedAsync(new FakeApplication())).OrElse(() => null);
            Assert.Equal("884 Mini", first["884-MINI"].Item1);
            // Assert.Same shows the second call returns the cached dictionary itself rather than a
            // new one.
            Assert.Same(first, (await BranolioToolExtensions.GetModelsCachedAsync(new FakeApplication())).OrElse(() => null));
        }

        [Fact]
        public async Task ExceptionsAreReportedToTheServer()
        {
            await PCLogging.HandleException(LogTag.Exception, PCLogging.GetRequestData(), new InvalidOperationException("boom"), e => e);

            // The report may arrive later, so this polls up to 50 times 100 ms, five seconds,
            // before the final check.
            for (var i = 0; i < 50 && !server.Output.Any(l => l != null && l.StartsWith("Exception report received") && l.Contains("boom")); i++) Thread.Sleep(100);
            Assert.Contains(server.Output, l => l != null && l.StartsWith("Exception report received") && l.Contains("boom"));
        }
    }

    public class UserTests
    {
        [Fact]
        public void CloneIsEqualUntilAFieldOrAToolChanges()
        {
            var user = new User { Email = "a@b.c", Privacy = true, InterestCategories = new List<string> { "Interest_Keys" },
                BranolioTools = new List<BranolioTool> { new BranolioTool { Model = "884", Serial = "1" } } };
            var clone = user.Clone();
            // Clone gives a separate object that == still finds equal, so == compares contents.
            Assert.True(clone == user);

            clone.Privacy = false;
            Assert.True(clone != user);

            clone = user.Clone();
            // Changing the clone's tool makes it unequal while the original keeps "1", so the
            // tools are copied too and == compares them.
            clone.BranolioTools[0].Serial = "2";
            Assert.True(clone != user);
            Assert.Equal("1", user.BranolioTools[0].Serial);
        }
    }
}
