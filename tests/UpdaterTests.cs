/*
 * Runs FnRalnezoAgende.exe under Mono as a child process, inside a temp tree with three folders:
 * "updates", served by update_server.py on a free loopback port; "Finwork", the install folder;
 * and "updater", which holds the copied exe. The updater reaches the server through http_proxy,
 * and StartFinwork runs a copy of /bin/sleep named finwork, so a process of that name exists. The
 * tests check which files in Finwork/SkAzure are downloaded or kept, the FnRalnezoAgende.txt log,
 * and the updater's exit code. Dispose kills the server and any finwork process and deletes the
 * whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs FnRalnezoAgende.exe as its users do, from a copy in a temp folder, against the update
    /// server stand-in (reached through http_proxy) and a process named finwork that the test starts.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The nine files the tests put on the server; leaving RSSDK.dll off makes its download
        /// fail.
        /// </summary>
        static readonly string[] Files = { "OMAzure.dll", "OMAzure.XmlSerializers.dll", "OMControls.dll", "Registra.bat",
            "RegistraControlli.bat", "AegisImplicitMail.dll", "ICSharpCode.SharpZipLib.dll", "BouncyCastle.Crypto.dll", "RSSDK.dll" };

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own tree.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
        string Updates => Path.Combine(_root, "updates");
        string ServerSkAzure => Path.Combine(Updates, "Downloads", "Finwork", "SkAzure");
        string Finwork => Path.Combine(_root, "Finwork");
        string SkAzure => Path.Combine(Finwork, "SkAzure");
        string Updater => Path.Combine(_root, "updater");
        readonly int _port;
        readonly Process _server;
        Process _finwork;

        public UpdaterTests()
        {
            Directory.CreateDirectory(ServerSkAzure);
            Directory.CreateDirectory(Finwork);
            Directory.CreateDirectory(Updater);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FnRalnezoAgende.exe"), Path.Combine(Updater, "FnRalnezoAgende.exe"));

            // Binding port 0 lets the system pick a free port; the listener is stopped at once so
            // the Python server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // update_server.py is run from the test output folder, serving the updates folder on
            // the chosen port.
            _server = Process.Start(new ProcessStartInfo("python3", $"update_server.py \"{Updates}\" {_port}")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Waits until the server accepts connections, at most about 20 seconds (100 tries, 200
            // ms apart).
            TestDatabase.Eventually(() =>
            {
                try { new TcpClient("127.0.0.1", _port).Close(); return true; }
                catch (SocketException) { return false; }
            });
        }

        public void Dispose()
        {
            // _finwork stays null in tests that never start it. Each process is killed and awaited
            // before the tree holding the sleep copy is deleted.
            foreach (var process in new[] { _server, _finwork }.Where(p => p != null))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(_root, true);
        }

        void StartFinwork()
        {
            var finwork = Path.Combine(Finwork, "finwork");
            // A copy of sleep named finwork, told to sleep 600 seconds, so the process outlives
            // any test.
            File.Copy("/bin/sleep", finwork);
            _finwork = Process.Start(new ProcessStartInfo(finwork, "600") { UseShellExecute = false });
        }

        int RunUpdater(int? proxyPort = null)
        {
            var start = new ProcessStartInfo("mono", "FnRalnezoAgende.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = Updater,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all makes Mono ignore case and backslash-versus-slash differences in the
            // paths the updater uses.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["http_proxy"] = $"http://127.0.0.1:{proxyPort ?? _port}";
            using (var updater = Process.Start(start))
            {
                // Reading stderr to the end before WaitForExit keeps a full pipe from blocking the
                // child.
                updater.StandardError.ReadToEnd();
                updater.WaitForExit();
                return updater.ExitCode;
            }
        }

        [Fact]
        public void NewerFilesLandInSkAzureAndAFailedDownloadIsLogged()
        {
            // These files are written now, so they are newer than anything local, which does not
            // exist yet; RSSDK.dll is left off the server.
            foreach (var file in Files.Where(f => f != "RSSDK.dll"))
                File.WriteAllText(Path.Combine(ServerSkAzure, file), "new " + file);
            StartFinwork();

            // The run ends at registra.bat, which Mono can't start elevated.
            Assert.NotEqual(0, RunUpdater());

            // The run creates a Temp folder under Finwork.
            Assert.True(Directory.Exists(Path.Combine(Finwork, "Temp")));
            foreach (var file in Files.Where(f => f != "RSSDK.dll"))
                Assert.Equal("new " + file, File.ReadAllText(Path.Combine(SkAzure, file)));
            // The failed RSSDK.dll download leaves no file behind and is logged as an error, next
            // to the log line of each download.
            Assert.False(File.Exists(Path.Combine(SkAzure, "RSSDK.dll")));
            var log = File.ReadAllText(Path.Combine(Finwork, "FnRalnezoAgende.txt"));
            Assert.Contains("Download da Url: 'SkAzure/OMControls.dll'", log);
            Assert.Contains("Errore da Url: 'SkAzure/RSSDK.dll'", log);
        }

        [Fact]
        public void NothingNewerDownloadsNothingAndCopiesSharpZipLibBesideTheUpdater()
        {
            foreach (var file in Files)
            {
                File.WriteAllText(Path.Combine(ServerSkAzure, file), "new " + file);
                // Backdating the server files by an hour makes the local copies, written after
                // them, the newer ones.
                File.SetLastWriteTime(Path.Combine(ServerSkAzure, file), DateTime.Now.AddHours(-1));
            }
            Directory.CreateDirectory(SkAzure);
            File.WriteAllText(Path.Combine(SkAzure, "OMAzure.dll"), "local");
            File.WriteAllText(Path.Combine(SkAzure, "ICSharpCode.SharpZipLib.dll"), "local zip");
            StartFinwork();

            Assert.Equal(0, RunUpdater());

            // Nothing is fetched: only the two local files remain, unchanged.
            Assert.Equal(new[] { "ICSharpCode.SharpZipLib.dll", "OMAzure.dll" }, Directory.GetFiles(SkAzure).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("local", File.ReadAllText(Path.Combine(SkAzure, "OMAzure.dll")));
            // With nothing downloaded, no log file is written.
            Assert.False(File.Exists(Path.Combine(Finwork, "FnRalnezoAgende.txt")));
            // ICSharpCode.SharpZipLib.dll is copied from SkAzure into the updater's own folder.
            Assert.Equal("local zip", File.ReadAllText(Path.Combine(Updater, "ICSharpCode.SharpZipLib.dll")));
        }

        [Fact]
        public void ADownloadCutShortLeavesTheOldCopy()
        {
            Directory.CreateDirectory(SkAzure);
            File.WriteAllText(Path.Combine(SkAzure, "OMControls.dll"), "old");
            StartFinwork();
            // An update server that says every file is newer and drops each download halfway.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Loops until listener.Stop makes AcceptTcpClient throw, which ends the task.
            Task.Run(() =>
            {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        // The first line of the request tells HEAD from GET; the following loop
                        // skips the headers up to the blank line.
                        var head = reader.ReadLine().StartsWith("HEAD");
                        while (reader.ReadLine() != "") { }
                        // HEAD gets Content-Length 0; GET is promised 100 bytes but receives only
                        // the 4 of "half" before the connection closes.
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: " + (head ? "0\r\n\r\n" : "100\r\n\r\nhalf"));
                        stream.Write(reply, 0, reply.Length);
                    }
            });

            // The exit code is not checked here, only the file and the log.
            RunUpdater(((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();

            Assert.Equal("old", File.ReadAllText(Path.Combine(SkAzure, "OMControls.dll")));
            Assert.Contains("Errore da Url: 'SkAzure/OMControls.dll'", File.ReadAllText(Path.Combine(Finwork, "FnRalnezoAgende.txt")));
        }

        [Fact]
        public void WithoutFinworkNothingIsWritten()
        {
            File.WriteAllText(Path.Combine(ServerSkAzure, "OMAzure.dll"), "new");

            Assert.Equal(0, RunUpdater());

            // With no finwork process running, the updater writes nothing in Finwork, copies
            // nothing beside itself, and still exits with 0.
            Assert.Empty(Directory.GetFileSystemEntries(Finwork));
            Assert.Equal(new[] { "FnRalnezoAgende.exe" }, Directory.GetFileSystemEntries(Updater).Select(Path.GetFileName));
        }
    }
}
