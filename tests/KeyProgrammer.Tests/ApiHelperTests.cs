/*
 * Tests ApiHelper against a FleetKeysServer started on a free loopback port. xUnit builds a new
 * instance for each test, so each test gets a fresh server with its own tokens, requests, numbers
 * and log, and Dispose closes that server. The expected accounts and the pending request for key
 * 0000000000002 (licence B, registration AB12CDE) come from the server's JSON files.
 */
using System;
using System.Net;
using System.Net.Sockets;
using FleetKeysApi;
using TalneLor;
using TouchKey;
using Xunit;

namespace KeyProgrammer.Tests
{
    public class ApiHelperTests : IDisposable
    {
        private readonly FleetKeysServer server = StartServer();
        private readonly ApiHelper api = new ApiHelper();

        /// <summary>
        /// Starts the fleet-keys replacement on a free loopback port and points FLEETKEYS_API_URL at it.
        /// </summary>
        internal static FleetKeysServer StartServer()
        {
            // Port 0 lets the system pick a free port; the probe is stopped so the HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new FleetKeysServer($"http://127.0.0.1:{port}/");
            server.Start();
            // The variable has no trailing slash, while the listener prefix must end in '/', as
            // HttpListener requires.
            Environment.SetEnvironmentVariable("FLEETKEYS_API_URL", $"http://127.0.0.1:{port}");
            return server;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void SignIn()
        {
            string token = api.Login("fitter", "workshop");
            // The server issues 32 lowercase hex digits as a token.
            Assert.Matches("^[0-9a-f]{32}$", token);
            Assert.True(api.CheckLogin(token, "fitter"));
            Assert.False(api.CheckLogin(token, "visitor"));
            // The test expects a wrong password to throw WebException, while the visitor sign-in
            // gives null instead of a token.
            Assert.Throws<WebException>(() => api.Login("fitter", "wrong"));
            Assert.Null(api.Login("visitor", "guest"));
        }

        [Fact]
        public void KeySequentialNumber()
        {
            // Asking again for the same key must give the same number, and a new key must get the
            // highest number so far plus one; on a fresh server the first key gets 1 and the next
            // gets 2.
            string first = api.GetKeySequentialNumber("0000000000002", 1.0);
            Assert.Equal(first, api.GetKeySequentialNumber("0000000000002", 1.0));
            string next = api.GetKeySequentialNumber("0000000000009", 1.0);
            Assert.Equal(int.Parse(first) + 1, int.Parse(next));
            Assert.Equal(13, TouchKeyHandler.GenerateProgID(next).Length);
        }

        [Fact]
        public void ProgrammingRequests()
        {
            string token = api.Login("fitter", "workshop");
            var request = api.CheckProgramming(token, "0000000000002");
            Assert.Equal(("B", "AB12CDE"), ((string)request["LicenceCode"], (string)request["Registration"]));
            Assert.Null(api.CheckProgramming(token, "0000000000009"));
            // A token that was never issued is refused, which surfaces as WebException.
            Assert.Throws<WebException>(() => api.CheckProgramming("0123abcd", "0000000000002"));

            // Completing the request removes it, so the next check for the same key gives null.
            api.SetProgrammingComplete(token, "0000000000002");
            Assert.Null(api.CheckProgramming(token, "0000000000002"));
        }

        [Fact]
        public void ProgrammingLog()
        {
            string token = api.Login("fitter", "workshop");
            // The expected log shows the version 2 arriving as "2" and an empty registration kept
            // as ''; entries are compared in order against server.Log.
            api.AddKeyProgrammingLog(token, "0000000000002", 2, "B", "AB12CDE");
            api.AddKeyProgrammingLog(token, "0000000000003", 2, "A", "");
            Assert.Equal(new[]
            {
                "Programmed key 0000000000002 by fitter: software 2, licence 'B', registration 'AB12CDE'",
                "Programmed key 0000000000003 by fitter: software 2, licence 'A', registration ''",
            }, server.Log);
        }

        [Fact]
        public void KeyToken()
        {
            string token = api.Login("fitter", "workshop");
            string keyToken = api.GenerateToken(token, "0000000000002", "B", "AB12CDE");
            Assert.Equal(keyToken, api.GenerateToken(token, "0000000000002", "B", "AB12CDE"));
            Assert.NotEqual(keyToken, api.GenerateToken(token, "0000000000002", "B", "XY34ZZZ"));
            // The test expects a null licence and registration to give the same key token as "0"
            // and "".
            Assert.Equal(api.GenerateToken(token, "0000000000002", "0", ""), api.GenerateToken(token, "0000000000002", null, null));
        }
    }
}
