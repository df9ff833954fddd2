/*
 * Runs STPSend end to end against a StpApiServer started fresh for each test, since xUnit builds a
 * new instance per test and disposes it afterwards. The server's log lines gather in received, so
 * a test can tell whether any request reached it. The tests cover sign-in and sign-out through the
 * cache file, refusal when the declaration is not accepted or not signed, a successful post, a
 * payee the server refuses, an unreachable API, and a send whose endpoint comes from
 * STP_SANDBOX_API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using STPApi;
using Xunit;

namespace STPSendLibrary.Tests
{
    // Every test that signs in is here: TokenCacheHelper's cache is static.
    public class SignInAndSendTests : IDisposable
    {
        private readonly List<string> received = new List<string>();
        private readonly StpApiServer api;
        private readonly string apiEndPoint;

        // The STP API stand-in, on a free loopback port.
        public SignInAndSendTests()
        {
            // Port 0 asks the system for a free port; the probe is stopped at once so the
            // StpApiServer can listen on that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            // The log callback runs on the server's background task, so additions to received are
            // locked.
            api = new StpApiServer(prefix, line => { lock (received) received.Add(line); });
            api.Start();
            apiEndPoint = prefix + "api/STPEvent";
        }

        public void Dispose()
        {
            api.Dispose();
        }

        [Fact]
        public async Task SignInIsKeptInTheCacheFileUntilSignOut()
        {
            string dsfPath = Session.NewFolder();
            STPSend stp = Session.Start(dsfPath: dsfPath);
            // The session's cache folder is new and empty, so no one is signed in yet.
            Assert.False(await stp.MyIsSignedIn());
            Assert.Contains("No User Logged In", stp.SendString());

            Assert.True(await stp.MySignIn2(), stp.SendString());
            Assert.Equal("Successfully signed in", stp.SendString());
            Assert.True(await stp.MyIsSignedIn(), stp.SendString());
            string signedIn = stp.SendString();
            Assert.Contains("Name: " + Environment.UserName, signedIn);
            // The access token must show at least 40 base64 characters; SendToken gives the same
            // text as SendString here.
            Assert.Matches("Access Token: [A-Za-z0-9+/=]{40,}", signedIn);
            Assert.Equal(signedIn, stp.SendToken());

            // Another session with the same DSFPath reads the same sign-in from the cache file.
            Assert.True(File.Exists(dsfPath + @"\msalcache.txt"));
            STPSend next = Session.Start(dsfPath: dsfPath);
            Assert.True(await next.MyIsSignedIn());
            Assert.Equal(signedIn, next.SendString());

            string result = null;
            // Signing out through the second session also leaves the first signed out, since both
            // use the cache file in the same folder.
            next.SignOut(ref result);
            Assert.Equal("Successfully signed out.", result);
            Assert.False(await stp.MyIsSignedIn());

            Assert.True(await stp.SignIn(), stp.SendString());
            Assert.True(await stp.MyIsSignedIn());
            Assert.NotEqual(signedIn, stp.SendString());
        }

        /// <summary>
        /// Adds one event with payees E1 and E2; a null secondTfn leaves E2 without a TFN, which
        /// the server's check refuses.
        /// </summary>
        private STPSend StartWithEvent(string payrollTrxID, string secondTfn, bool declarationAccepted = true, string declarationAcceptedBy = "Jane Payroll")
        {
            STPSend stp = Session.Start(apiEndPoint, null, declarationAccepted, declarationAcceptedBy);
            string error = null;
            Assert.True(Session.AddEvent(stp, payrollTrxID, ref error), error);
            Assert.True(Session.AddPayee(stp, "E1", "123456782", "Citizen", ref error), error);
            Assert.True(Session.AddPayee(stp, "E2", secondTfn, "Smith", ref error), error);
            return stp;
        }

        [Fact]
        public async Task SendNeedsTheDeclarationAcceptedBySomeone()
        {
            // One session has the declaration not accepted and the other has it accepted by a
            // blank name; both fail with the same message.
            foreach (STPSend stp in new[] { StartWithEvent("PAY-1", "876543218", declarationAccepted: false),
                                            StartWithEvent("PAY-1", "876543218", declarationAcceptedBy: " ") })
            {
                Tuple<bool, string> sent = await stp.SingleTouchSendMessage();
                Assert.False(sent.Item1);
                Assert.Contains("The declaration of authorisation and correctness was not accepted or not signed.", sent.Item2);
                Assert.Single(stp.STPEvents);
            }
            // An empty received shows that no request reached the server, and each event was left
            // in place.
            Assert.Empty(received);
        }

        [Fact]
        public async Task SignedInSendPostsTheEventAndClearsIt()
        {
            STPSend stp = StartWithEvent("PAY-7", "876543218");
            Assert.True(await stp.MySignIn2(), stp.SendString());

            Assert.True(await stp.MySingleTouchSendMessage(), stp.SendString());
            Assert.StartsWith("Status: Success", stp.SendString());
            Assert.Contains("PayrollTrxID PAY-7: OrgABN 51824753556, OrgName Acme Pty Ltd, 2 payees, W1 1500.5, W2 300.25", stp.SendString());
            Assert.Empty(stp.STPEvents);
        }

        [Fact]
        public async Task SendReportsWhatTheApiRefused()
        {
            STPSend stp = StartWithEvent("PAY-8", null);

            Assert.False(await stp.MySingleTouchSendMessage());
            Assert.Contains("Send failed", stp.SendString());
            // The server's Check builds this message: event 1, payee 2, named by its payroll ID
            // E2.
            Assert.Contains("Event 1 (PayrollTrxID PAY-8), payee 2 (E2): it has neither a PayeeTFN nor a ContractorABN.", stp.SendString());
        }

        [Fact]
        public async Task SendThatCannotReachTheApiClearsEveryEmployersPayees()
        {
            STPSend stp = StartWithEvent("PAY-6", "876543218");
            string error = null;
            // A second event under another ABN, with its own payee B1, so the send covers two
            // employers.
            Assert.True(Session.AddEvent(stp, "PAY-6B", ref error, "53004085616"), error);
            Assert.True(Session.AddPayee(stp, "B1", "123456782", "Jones", ref error, "53004085616"), error);
            // Closing the listener means the post gets no answer.
            api.Dispose();

            Assert.False(await stp.MySingleTouchSendMessage());
            Assert.Equal(2, stp.STPEvents.Count);
            Assert.All(stp.STPEvents, stpEvent => Assert.Empty(stpEvent.EventRecords));
        }

        [Fact]
        public async Task CiteSendPostsToTheSandboxSetting()
        {
            STPSend stp = StartWithEvent("PAY-9", "876543218");
            // The finally clears the variable so no later test posts to this test's server.
            Environment.SetEnvironmentVariable("STP_SANDBOX_API", apiEndPoint);
            try
            {
                await stp.Send();
            }
            finally
            {
                Environment.SetEnvironmentVariable("STP_SANDBOX_API", null);
            }
            Assert.Contains(received, line => line.Contains("/api/STPEvent 200: PayrollTrxID PAY-9: OrgABN 51824753556"));
            // Send reports in another format than MySingleTouchSendMessage: a "Success Status:
            // 200" line, then the log messages.
            Assert.StartsWith("Success Status: 200\nLog Messages: PayrollTrxID PAY-9", stp.SendString());
        }
    }
}
