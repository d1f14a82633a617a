/*
 * Exercises the updater end to end. Each test builds zip packages in a temporary board folder
 * served over HTTP by a Python script. It then runs the updater's non-public entry points through
 * reflection against a temporary client folder. Finally it checks the files, update.state.json and
 * logs left behind. The constructor creates the folders, starts the server on a free loopback port
 * and waits until it accepts connections; Dispose stops the server and deletes everything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ClientMonitor.Updater.Tests
{
    // Drives Program.RunManualUpdate as Main does, against stubs/update_server.py.
    // Run with stubs/ on PATH (README), so that Program's cmd.exe is the stand-in.
    public sealed class UpdateJobTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// The type is resolved from the assembly named update. The true flag makes a missing type
        /// throw, which fails every test in the class.
        /// </summary>
        private static readonly Type ProgramType = Type.GetType("ClientMonitor.Updater.Program, update", true);

        private readonly string _root;
        private readonly string _boardRoot;
        private readonly string _clientDir;
        private readonly string _baseUrl;
        private readonly Process _server;

        public UpdateJobTests()
        {
            // Each test instance gets a fresh GUID-named root, which keeps runs apart, and Dispose
            // removes the whole root.
            _root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
            _boardRoot = Path.Combine(_root, "board");
            _clientDir = Path.Combine(_root, "client");
            Directory.CreateDirectory(_boardRoot);
            Directory.CreateDirectory(_clientDir);

            string repoDir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up the parent folders from the test output directory until one contains stubs,
            // which is where the server script lives.
            while (!Directory.Exists(Path.Combine(repoDir, "stubs")))
            {
                repoDir = Path.GetDirectoryName(repoDir.TrimEnd(Path.DirectorySeparatorChar));
            }

            int port = FreePort();
            _baseUrl = "http://127.0.0.1:" + port;
            // The server is given the board folder as its root. UseShellExecute false makes
            // Process start python3 directly as an executable rather than through the shell.
            _server = Process.Start(new ProcessStartInfo
            {
                FileName = "python3",
                Arguments = "\"" + Path.Combine(repoDir, "stubs", "update_server.py") + "\" --root \"" + _boardRoot + "\" --port " + port,
                UseShellExecute = false
            });

            // The server needs time to bind, so the constructor tries TCP connections for up to
            // about 10 s and fails the test if none succeeds.
            Assert.True(WaitFor(() =>
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }), "stand-in server did not start");
        }

        public void Dispose()
        {
            // Stops the server process and waits for it to exit before the root folder it serves
            // is deleted.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void FullPackageStopsRunningClientAndReplacesAllFiles()
        {
            AddPackage("clientmonitor-build", "builds/v1", "Client_Monitor.exe", "client v1", "update.exe", "updater v1", "data/settings.txt", "settings v1");
            // A copy of /bin/sleep named Client_Monitor, started with the argument 60, acts as a
            // running client. The update must stop it, so it has to exit within 5 s of the run.
            string runningClient = Path.Combine(_root, "Client_Monitor");
            File.Copy("/bin/sleep", runningClient);

            using (Process client = Process.Start(runningClient, "60"))
            {
                Assert.True(RunUpdate("--update-base", _baseUrl));
                Assert.True(client.WaitForExit(5000));
            }

            Assert.Equal("client v1", ReadClientFile("Client_Monitor.exe"));
            Assert.Equal("settings v1", ReadClientFile("data/settings.txt"));
            // After a successful run, the state file records v1 as applied and no pending version.
            Assert.Contains("\"LastAppliedVersion\":\"v1\",\"PendingVersion\":null", ReadClientFile("update.state.json"));
            // update.exe appears only after RunUpdate returns, so the test polls for it for up to
            // about 10 s.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(_clientDir, "update.exe"))), "update.exe was not replaced after the run");
            Assert.Equal("updater v1", ReadClientFile("update.exe"));
        }

        [Fact]
        public void PatchChainAppliesStepsInOrderAndDeletesListedFiles()
        {
            // The client state says v1, so the update should follow the patches v1__v2 and then
            // v2__v3 rather than the full v3 build. full-only.txt exists only in that full build,
            // which is how the assertions tell the two paths apart.
            AddPackage("clientmonitor-build", "builds/v1", "Client_Monitor.exe", "client v1");
            AddPackage("clientmonitor-build", "builds/v2", "Client_Monitor.exe", "client v2");
            AddPackage("clientmonitor-build", "builds/v3", "Client_Monitor.exe", "client v3", "full-only.txt", "full");
            AddPackage("clientmonitor-build", "patches/v1__v2", "Client_Monitor.exe", "client v2", "first.txt", "patch 1");
            // This patch's manifest lists one file inside the client folder and one that climbs
            // out of it with ../. Only the first may be deleted, and the manifest itself must not
            // be copied into the client.
            AddPackage("clientmonitor-build", "patches/v2__v3", "Client_Monitor.exe", "client v3", "patch.manifest.json", "{\"DeleteFiles\":[\"obsolete.txt\",\"../outside.txt\"]}");
            WriteClientFile("Client_Monitor.exe", "client v1");
            WriteClientFile("obsolete.txt", "old");
            File.WriteAllText(Path.Combine(_root, "outside.txt"), "not the client's");
            WriteClientFile("update.state.json", "{\"LastAppliedVersion\":\"v1\"}");

            Assert.True(RunUpdate("--update-base", _baseUrl));

            Assert.Equal("client v3", ReadClientFile("Client_Monitor.exe"));
            Assert.Equal("patch 1", ReadClientFile("first.txt"));
            Assert.False(File.Exists(Path.Combine(_clientDir, "obsolete.txt")));
            Assert.True(File.Exists(Path.Combine(_root, "outside.txt")), "a manifest entry outside the client folder was deleted");
            Assert.False(File.Exists(Path.Combine(_clientDir, "full-only.txt")));
            Assert.False(File.Exists(Path.Combine(_clientDir, "patch.manifest.json")));
            Assert.Contains("\"LastAppliedVersion\":\"v3\",\"PendingVersion\":null", ReadClientFile("update.state.json"));
        }

        [Fact]
        public void UpToDateAppliesNothingUnlessForced()
        {
            AddPackage("clientmonitor-build", "builds/v1", "Client_Monitor.exe", "client v1");
            WriteClientFile("update.state.json", "{\"LastAppliedVersion\":\"v1\"}");

            // With v1 already recorded, the first run succeeds but writes nothing, as the absent
            // Client_Monitor.exe shows. Adding --force then installs the same build.
            Assert.True(RunUpdate("--update-base", _baseUrl));
            Assert.False(File.Exists(Path.Combine(_clientDir, "Client_Monitor.exe")));

            Assert.True(RunUpdate("--update-base", _baseUrl, "--force"));
            Assert.Equal("client v1", ReadClientFile("Client_Monitor.exe"));
        }

        [Fact]
        public void UnreachableServerChangesNothing()
        {
            WriteClientFile("Client_Monitor.exe", "client v0");

            // FreePort yields a port with nothing listening on it. A failed lookup still counts as
            // success: it leaves the client and state untouched and is reported in the updater
            // log.
            Assert.True(RunUpdate("--update-base", "http://127.0.0.1:" + FreePort()));

            Assert.Equal("client v0", ReadClientFile("Client_Monitor.exe"));
            Assert.False(File.Exists(Path.Combine(_clientDir, "update.state.json")));
            Assert.Contains("적용 가능한 최신 빌드를 찾지 못했습니다.", ReadClientFile("logs/updater.log"));
        }

        [Fact]
        public void FailedPackageLeavesFolderUntouchedAndClearsPendingVersion()
        {
            // Two bad packages on separate boards: one zip without Client_Monitor.exe, and one
            // v1.zip file that is not a zip at all.
            AddPackage("no-client", "builds/v1", "readme.txt", "no client here");
            Directory.CreateDirectory(Path.Combine(_boardRoot, "broken", "builds"));
            File.WriteAllText(Path.Combine(_boardRoot, "broken", "builds", "v1.zip"), "not a zip");
            WriteClientFile("Client_Monitor.exe", "client v0");

            foreach (string boardKey in new[] { "no-client", "broken" })
            {
                // Each bad package must make the run fail and leave the state with no applied or
                // pending version. The existing client must survive both runs.
                Assert.False(RunUpdate("--update-base", _baseUrl, "--board-key", boardKey));
                Assert.Contains("\"LastAppliedVersion\":null,\"PendingVersion\":null", ReadClientFile("update.state.json"));
            }

            Assert.Equal("client v0", ReadClientFile("Client_Monitor.exe"));
            Assert.False(File.Exists(Path.Combine(_clientDir, "readme.txt")));
        }

        [Fact]
        public void ClientConfigPointsAtServerAndApiKeyIsHiddenInLog()
        {
            AddPackage("clientmonitor-build", "builds/v1", "Client_Monitor.exe", "client v1");
            // No --update-base is passed here, so the server URL, key and device ID come from
            // client.cfg. The URL in the file ends with a trailing slash.
            WriteClientFile("client.cfg", "{\"UpdateBaseUrl\":\"" + _baseUrl + "/\",\"ApiKey\":\"secret-key-42\",\"DeviceID\":\"device 7\"}");

            Assert.True(RunUpdate());

            Assert.Equal("client v1", ReadClientFile("Client_Monitor.exe"));
            string log = ReadClientFile("logs/updater.log");
            // The logged request URL has no doubled slash, masks the key as ***, and
            // percent-encodes the space in the device ID.
            Assert.Contains(_baseUrl + "/api/builds/patch-chain?boardKey=clientmonitor-build&apiKey=***&deviceId=device%207", log);
            Assert.DoesNotContain("secret-key-42", log);
        }

        private bool RunUpdate(params string[] args)
        {
            // Prepends --base-dir so every run targets the temporary client folder. For example,
            // ("--force") becomes ("--base-dir", client folder, "--force").
            string[] fullArgs = new string[args.Length + 2];
            fullArgs[0] = "--base-dir";
            fullArgs[1] = _clientDir;
            args.CopyTo(fullArgs, 2);

            // Reflection reaches the non-public parser, base-directory resolver, logger and
            // runner. They are called in that order, with the parsed options object passed through
            // to each.
            object options = ProgramType.GetNestedType("ManualUpdateOptions", BindingFlags.NonPublic).GetMethod("Parse").Invoke(null, new object[] { fullArgs });
            string baseDir = (string)ProgramType.GetMethod("ResolveBaseDirectory", Private).Invoke(null, new[] { options });
            object logger = Activator.CreateInstance(ProgramType.GetNestedType("UpdaterLogger", BindingFlags.NonPublic), baseDir);
            return (bool)ProgramType.GetMethod("RunManualUpdate", Private).Invoke(null, new[] { options, baseDir, logger });
        }

        private void AddPackage(string boardKey, string name, params string[] pathsAndContents)
        {
            // The archive lands at board/boardKey/name.zip. For example, builds/v1 under
            // clientmonitor-build becomes clientmonitor-build/builds/v1.zip.
            string zipPath = Path.Combine(_boardRoot, boardKey, name + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // Arguments come in pairs of entry path and text content, so the loop steps by two
                // and writes each pair as one zip entry.
                for (int i = 0; i < pathsAndContents.Length; i += 2)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(pathsAndContents[i]).Open()))
                    {
                        writer.Write(pathsAndContents[i + 1]);
                    }
                }
            }
        }

        private void WriteClientFile(string relativePath, string content)
        {
            File.WriteAllText(Path.Combine(_clientDir, relativePath), content);
        }

        private string ReadClientFile(string relativePath)
        {
            return File.ReadAllText(Path.Combine(_clientDir, relativePath));
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick an unused loopback port. The listener is
            // stopped at once, so the server can bind that port, or it stays unused for the
            // unreachable-server test.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // 100 tries 100 ms apart give the condition about 10 s before the method returns
            // false.
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }

                Thread.Sleep(100);
            }

            return false;
        }
    }
}
