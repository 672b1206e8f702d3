/*
 * Runs the built KeyProgrammer as a child dotnet process with ONEWIRE_BUS set to a temporary
 * folder, then drives it by creating and moving key files and reading its console output. The
 * child inherits FLEETKEYS_API_URL from StartServer, because ProcessStartInfo.Environment starts
 * as a copy of this process's environment. The async reader adds each output line to a
 * BlockingCollection, and WaitFor consumes lines until one matches, so expected lines must be
 * awaited in the order the program prints them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace KeyProgrammer.Tests
{
    /// <summary>
    /// Runs the example program as a user would, against the fleet-keys replacement and a bus folder.
    /// </summary>
    public class KeyProgrammerExampleTests : IDisposable
    {
        private readonly FleetKeysApi.FleetKeysServer server = ApiHelperTests.StartServer();
        private readonly string bus = Directory.CreateTempSubdirectory("onewire-").FullName;
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(bus, true);
        }

        private Process Start(string password)
        {
            var start = new ProcessStartInfo("dotnet", new[] { typeof(Program).Assembly.Location, "fitter", password })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["ONEWIRE_BUS"] = bus;
            var process = Process.Start(start);
            // End of output arrives as null data and is stored as an empty line.
            process.OutputDataReceived += (sender, e) => output.Add(e.Data ?? "");
            process.BeginOutputReadLine();
            return process;
        }

        private void WaitFor(string text)
        {
            string line;
            do
            {
                // Lines before the match are discarded; each line gets up to 10 seconds, and a
                // timeout fails with the awaited text.
                Assert.True(output.TryTake(out line, 10000), "no line with: " + text);
            }
            while (!line.Contains(text));
        }

        [Fact]
        public void ProgramsAPendingKeyOnce()
        {
            using (Process process = Start("workshop"))
            {
                WaitFor("Reader ready");
                string key = Path.Combine(bus, "A100000000000208");
                // An empty file is a blank key, so the first touch shows an empty ProgID.
                File.WriteAllBytes(key, new byte[0]);
                WaitFor("Key touched: 0000000000002 ProgID ''");
                WaitFor("Programming complete and logged");
                // On a fresh server this first key gets sequential number 1; software 1 comes from
                // SoftwareVersion 1.0.
                Assert.Single(server.Log, "Programmed key 0000000000002 by fitter: software 1, licence 'B', registration 'AB12CDE'");

                // Moving the file away takes the key off the bus; moving it back is a new touch
                // that reads the memory just written.
                File.Move(key, key + ".away");
                WaitFor("Key removed");
                File.Move(key + ".away", key);
                WaitFor("Key touched: 0000000000002 ProgID '0000010000011' licence 'B' registration 'AB12CDE'");
                // The request was removed by SetProgrammingComplete, so the second touch finds
                // none.
                WaitFor("No programming request for 0000000000002");

                // Closing standard input ends Console.ReadLine in the child, which then disposes
                // the handler and exits with 0.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void WrongPasswordEnds()
        {
            using (Process process = Start("wrong"))
            {
                // The wrong password makes Login throw WebException; the program catches it,
                // prints the failure and exits with 1.
                WaitFor("Sign-in failed");
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(1, process.ExitCode);
            }
        }
    }
}
