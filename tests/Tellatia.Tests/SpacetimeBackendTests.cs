/*
 * Runs the SpacetimeDB economy backend against a server started as its own process on a free
 * loopback port for each test. The backend is created by name through EconomyBackends, the same
 * way the game creates it. Pump calls the backend's Tick in a sleep loop until a condition holds
 * or 15 s pass, and Run pumps until a backend task completes. Connect waits for the state to leave
 * Connecting. Dispose disposes the backend and kills the server if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Tellatia.Economy;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The SpacetimeDB backend, found by name the way the game finds it, against the stand-in server run as its own process.</summary>
    public sealed class SpacetimeBackendTests : IDisposable
    {
        /// <summary>
        /// Passed to the server as --secret. Connecting with the same value is authorised, and any
        /// other value leads to Failed.
        /// </summary>
        const string Secret = "test-worker-secret";
        readonly int _port = FreePort();
        Process _server;
        IEconomyBackend _backend;

        static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // the server process can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void StartServer()
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "SpacetimeServer.dll");
            // Uses the dotnet host named in DOTNET_HOST_PATH, or plain dotnet if it is not set.
            // Standard output is redirected so the readiness line can be read.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, UseShellExecute = false };
            // ArgumentList passes each argument separately, so none of them needs quoting.
            foreach (var a in new[] { dll, _port.ToString(), "--secret", Secret, "--db", "tellatia-test" }) info.ArgumentList.Add(a);
            _server = Process.Start(info);
            // Ready once it says it listens; its later lines are drained so it never blocks on a full pipe.
            for (string line; (line = _server.StandardOutput.ReadLine()) != null && !line.StartsWith("listening");) { }
            _ = _server.StandardOutput.ReadToEndAsync();
        }

        void StopServer()
        {
            // Waits for the process to exit after killing it, so the next step, such as restarting
            // in the reconnect test, begins with the old process gone.
            _server.Kill();
            _server.WaitForExit();
        }

        IEconomyBackend Connect(string secret)
        {
            // Declares ore with size 10, so two ore in the crate use a volume of 20.
            _backend = EconomyBackends.Create("spacetimedb", new EconomyConnectionSettings
            {
                Uri = $"http://127.0.0.1:{_port}", Database = "tellatia-test", WorkerSecret = secret, WorkerLabel = "test",
                Items = new[] { new ItemSize("ore", 10, 0) },
            });
            // Connecting ends in either Ready or Failed, and the caller asserts which one.
            Pump(() => _backend.State != EconomyBackendState.Connecting);
            return _backend;
        }

        void Pump(Func<bool> done, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // On timeout, the failure message includes the backend's Problem text.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out; problem: " + _backend.Problem);
                _backend.Tick();
                Thread.Sleep(5);
            }
        }

        EconomyResult Run(Task<EconomyResult> call)
        {
            // Pumps ticks until the task finishes, so call.Result never blocks.
            Pump(() => call.IsCompleted);
            return call.Result;
        }

        public void Dispose()
        {
            _backend?.Dispose();
            if (_server != null && !_server.HasExited) StopServer();
        }

        [Fact]
        public void Grant_and_transfers_run_through_the_server_and_come_back_as_row_changes()
        {
            StartServer();
            var backend = Connect(Secret);
            Assert.Equal(EconomyBackendState.Ready, backend.State);
            ContainerId hold = new ContainerId(1), crate = new ContainerId(2);
            // The hold gets a capacity of 100 and the crate 30.
            Assert.True(Run(backend.EnsureContainer(hold, new ContainerSpec(ContainerKind.Ship, default, 100, 0))).Ok);
            Assert.True(Run(backend.EnsureContainer(crate, new ContainerSpec(ContainerKind.Crate, default, 30, 0))).Ok);
            ContainerSnapshot lastCrate = null;
            backend.ContainerChanged += s => { if (s.Id == crate) lastCrate = s; };

            Assert.True(Run(backend.Grant(hold, new ItemAmount("ore", 5))).Ok);
            Assert.True(Run(backend.Transfer(hold, crate, new[] { new ItemAmount("ore", 2) })).Ok);
            // The crate holds 30 and already uses 20 for two ore of size 10. Two more would need
            // 40, so the transfer is refused with NoSpace.
            var refused = Run(backend.Transfer(hold, crate, new[] { new ItemAmount("ore", 2) }));

            Assert.Equal(EconomyError.NoSpace, refused.Error);
            Assert.Equal(2u, lastCrate.Count("ore"));
            Assert.Equal(20ul, lastCrate.UsedVolume);
            Assert.True(backend.TryGetContainer(hold, out var h));
            // 5 granted minus 2 moved leaves 3 in the hold.
            Assert.Equal(3u, h.Count("ore"));
        }

        [Fact]
        public void A_wrong_worker_secret_fails_the_backend()
        {
            StartServer();
            var backend = Connect("not-the-secret");
            Assert.Equal(EconomyBackendState.Failed, backend.State);
            Assert.Contains("NotAuthorized", backend.Problem);
        }

        [Fact]
        public void A_lost_server_puts_the_backend_back_to_connecting_then_ready_when_it_returns()
        {
            StartServer();
            var backend = Connect(Secret);
            bool reconnected = false;
            backend.Reconnected += () => reconnected = true;

            // Killing the server must bring the backend back to Connecting. A new server on the
            // same port then brings it to Ready and fires Reconnected.
            StopServer();
            Pump(() => backend.State == EconomyBackendState.Connecting);
            StartServer();
            Pump(() => backend.State == EconomyBackendState.Ready);

            Assert.True(reconnected);
            // A credit succeeds after reconnecting, which shows that the restored connection
            // works.
            Assert.True(Run(backend.Credit(new PlayerKey("p1"), 5, "test")).Ok);
            Assert.True(backend.TryGetCredits(new PlayerKey("p1"), out var credits));
            Assert.Equal(5, credits);
        }
    }
}
