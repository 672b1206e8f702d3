/*
 * Tests TouchKeyHandler against the folder-backed 1-Wire bus, using a unique bus path for each
 * test that is set in ONEWIRE_BUS before any Setup. The folder is created only when a test wants
 * the reader present, so a missing folder stands for an unplugged reader. The events feed a
 * BlockingCollection and two semaphores, so each test can wait for them with a timeout. Test
 * parallelism is disabled for the whole assembly because both environment variables are
 * process-wide.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalneLor;
using TouchKey;
using Xunit;

// ONEWIRE_BUS and FLEETKEYS_API_URL are process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeyProgrammer.Tests
{
    public class TouchKeyHandlerTests : IDisposable
    {
        /// <summary>
        /// Not created here; SetupOnBus or the test itself creates the folder. Every test has it in
        /// place by the end, which Dispose needs because Directory.Delete throws on a missing
        /// folder.
        /// </summary>
        private readonly string bus = Path.Combine(Path.GetTempPath(), "onewire-" + Guid.NewGuid().ToString("N"));
        private readonly TouchKeyHandler handler = new TouchKeyHandler();
        private readonly BlockingCollection<Key> touched = new BlockingCollection<Key>();
        private readonly SemaphoreSlim ready = new SemaphoreSlim(0);
        private readonly SemaphoreSlim removed = new SemaphoreSlim(0);

        private string KeyFile => Path.Combine(bus, "A100000000000208");

        public TouchKeyHandlerTests()
        {
            Environment.SetEnvironmentVariable("ONEWIRE_BUS", bus);
            handler.DeviceReady += (sender, e) => ready.Release();
            handler.KeyTouched += (sender, e) => touched.Add(e.Key);
            handler.KeyRemoved += (sender, e) => removed.Release();
        }

        public void Dispose()
        {
            handler.Dispose();
            Directory.Delete(bus, true);
        }

        private void SetupOnBus()
        {
            Directory.CreateDirectory(bus);
            handler.Setup();
            // Wait(0) does not wait, so this checks that DeviceReady was raised before Setup
            // returned.
            Assert.True(ready.Wait(0));
        }

        private static void AssertKey(Key key, string progID, string licenceCode, string registration)
        {
            Assert.Equal(("0000000000002", progID, licenceCode, registration), (key.KeyID, key.ProgID, key.LicenceCode, key.Registration));
        }

        [Fact]
        public void SetupRetriesUntilTheReaderIsPluggedIn()
        {
            handler.Setup();
            // The first log entry is "Begin Setup"; with no bus folder the next is expected to be
            // a failure, and the last "Try again".
            Assert.StartsWith("Failure: ", handler.Log[1]);
            Assert.Equal("Try again", handler.Log.Last());
            Assert.False(ready.Wait(0));

            Directory.CreateDirectory(bus);
            // Creating the folder plugs the reader in; 15 seconds leaves room for a retry to find
            // it.
            Assert.True(ready.Wait(TimeSpan.FromSeconds(15)));

            handler.Dispose();
            File.WriteAllBytes(KeyFile, new byte[0]);
            // After Dispose, a new key must raise no touch within 1.5 seconds, so scanning has
            // stopped.
            Assert.False(touched.TryTake(out _, 1500));
        }

        [Fact]
        public void DisposeBeforeTheReaderIsFoundStopsTheRetry()
        {
            handler.Setup();
            handler.Dispose();
            Directory.CreateDirectory(bus);
            // Waits 11 seconds with the folder present, so a retry still running would have raised
            // DeviceReady.
            Assert.False(ready.Wait(TimeSpan.FromSeconds(11)));
            Assert.Single(handler.Log, "Begin Setup");
        }

        [Fact]
        public void TouchedKeyIsReadOnceAndOtherFamiliesAreIgnored()
        {
            SetupOnBus();
            // The memory layout that ProgramKey writes: licence at 9, ProgID at 10-22, version at 23, registration from 24.
            byte[] memory = Encoding.Latin1.GetBytes("\0\u0040\u00AA\0\0\0\0\0\0B0004D20004D241AB12CDE ");
            // The last two hex digits of this file name, the family code in the bus stub, differ
            // from the key's (28 against 08). Names sort with A1… first, so a skip-ROM command in
            // the stub selects the touch key.
            File.WriteAllBytes(Path.Combine(bus, "E400000000000528"), new byte[0]);
            File.WriteAllBytes(KeyFile, memory);

            Assert.True(touched.TryTake(out Key key, 5000));
            AssertKey(key, "0004D20004D24", "B", "AB12CDE");
            // A key left on the reader must raise KeyTouched only once.
            Assert.False(touched.TryTake(out _, 1500));
        }

        [Fact]
        public void RemovingTheKeyRaisesKeyRemoved()
        {
            SetupOnBus();
            File.WriteAllBytes(KeyFile, new byte[0]);
            Assert.True(touched.TryTake(out _, 5000));

            File.Delete(KeyFile);
            Assert.True(removed.Wait(5000));
        }

        [Fact]
        public void ProgrammedBlankKeyReadsBack()
        {
            SetupOnBus();
            File.WriteAllBytes(KeyFile, new byte[0]);
            Assert.True(touched.TryTake(out Key blank, 5000));
            // A blank key, read as all 0xFF, is expected to give empty ProgID, licence and
            // registration.
            AssertKey(blank, "", "", "");

            Assert.True(handler.ProgramKey(TouchKeyHandler.GenerateProgID("1234"), "B", "AB12CDE"));

            File.Move(KeyFile, KeyFile + ".away");
            Assert.True(removed.Wait(5000));
            File.Move(KeyFile + ".away", KeyFile);
            // The key is read again on the new touch, so the values must come from the memory
            // ProgramKey wrote.
            Assert.True(touched.TryTake(out Key key, 5000));
            AssertKey(key, "0004D20004D24", "B", "AB12CDE");
        }

        [Fact]
        public void FailedWritesAndScansReleaseTheBus()
        {
            SetupOnBus();
            string progID = TouchKeyHandler.GenerateProgID("1234");
            // No key file exists yet, so ProgramKey is expected to return false rather than throw.
            Assert.False(handler.ProgramKey(progID, "B", "AB12CDE")); // no key on the reader

            // The scans fail while the reader is pulled out.
            Directory.Move(bus, bus + "-out");
            Thread.Sleep(1500);
            Directory.Move(bus + "-out", bus);
            // A thread of its own, as the bus is held by a thread. The registration is too long for the key.
            Task<bool> write = Task.Factory.StartNew(() => handler.ProgramKey(progID, "B", "AB12CDE6789"), TaskCreationOptions.LongRunning);
            // Task.Wait wraps the exception from ProgramKey in an AggregateException.
            Assert.IsType<IndexOutOfRangeException>(Assert.Throws<AggregateException>(() => write.Wait(5000)).InnerException);

            File.WriteAllBytes(KeyFile, new byte[0]);
            // A touch is still seen after the failed write, so the bus was released.
            Assert.True(touched.TryTake(out _, 5000));
        }
    }
}
