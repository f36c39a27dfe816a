/*
 * Runs the updater assembly under mono as a child process and checks its exit code, its console
 * output and the requests logged by a Python server in stubs/. Each test builds its own registry
 * and temp folders with NewFolder and Registry, and often a Server. The child finds these through
 * environment variables that RunUpdater sets. The server serves update.xml and package.msi and
 * records Mixpanel posts. Server.Output stops the server before its log is read, and the last test
 * calls Mixpanel in-process against the same server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using InstallationMixpanelTracker;
using Xunit;

namespace Updater.Tests
{
    // Runs Updater.exe as its users do, a child process under mono, against the stand-ins in stubs/;
    // the tests of one class run one after another.
    public class UpdaterTests
    {
        static readonly string Stubs = FindStubs();
        static readonly string StandInRegistry = Path.Combine(Stubs, "registry");
        /// <summary>
        /// Lowercase hex of the MD5 of the UTF-8 bytes, with BitConverter's dashes removed. Tests
        /// expect this as the Mixpanel distinct_id.
        /// </summary>
        static readonly string ProductIdMD5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("00330-80000-00000-AA123"))).Replace("-", "").ToLower();

        static string FindStubs()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a parent holds stubs. TrimEnd is needed
            // because BaseDirectory ends in '/', and GetDirectoryName of "a/b/" would return "a/b"
            // and never move up.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once, so the port
            // is only known to be free at that moment.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // A registry folder that MONO_REGISTRY_PATH can name, with the product installed at this version.
        static string Registry(string installedVersion)
        {
            var registry = NewFolder();
            // Mono's file-backed registry keeps each key as a folder and its values in values.xml.
            // Only DisplayName and DisplayVersion are written here.
            var key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software/microsoft/windows/currentversion/uninstall/product")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">Dalrotia Browser Safety</value>" +
                "<value name=\"DisplayVersion\" type=\"string\">" + installedVersion + "</value></values>");
            return registry;
        }

        static Process Start(string fileName, string arguments, StringBuilder output, params string[] environment)
        {
            var process = new Process { StartInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            // environment holds name, value pairs, so its length must be even.
            for (var i = 0; i < environment.Length; i += 2)
                process.StartInfo.EnvironmentVariables[environment[i]] = environment[i + 1];
            // Both handlers may run on different threads, so appends are locked. At end of stream
            // e.Data is null, which appends an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        // The stand-in server (stubs/server.py) on an update folder of its own that announces 2.0.0.
        class Server : IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so Url is already valid when
            /// update.xml is written.
            /// </summary>
            readonly int port = FreePort();
            public string Url { get { return "http://127.0.0.1:" + port; } }
            readonly StringBuilder output = new StringBuilder();
            readonly Process process;

            public Server(string package = "package", string updateXml = null)
            {
                var folder = NewFolder();
                // By default this announces version 2.0.0, with the package URL pointing back at
                // this same server.
                File.WriteAllText(Path.Combine(folder, "update.xml"), updateXml ?? "<versioninfo><package version=\"2.0.0\">" + Url + "/package.msi</package></versioninfo>");
                File.WriteAllText(Path.Combine(folder, "package.msi"), package);
                process = Start("python3", Path.Combine(Stubs, "server.py") + " " + folder + " " + port, output);
                // Polls for up to about 10 seconds, 100 tries of 100 ms, until the server accepts
                // connections. If it never does, construction still returns.
                for (var tries = 0; tries < 100; tries++)
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }
            }

            // Stops the stand-in; returns what it printed and logged.
            public string Output()
            {
                // Stopping the server first means everything it logged has been captured before
                // the text is read.
                Dispose();
                return output.ToString();
            }

            public void Dispose()
            {
                // Output and the using block both call Dispose, so the second call returns here
                // instead of killing an exited process.
                if (process.HasExited) return;
                process.Kill();
                process.WaitForExit();
            }
        }

        static int RunUpdater(string registry, string url, out string output, string temp = null)
        {
            var text = new StringBuilder();
            // Prepending stubs to PATH makes programs there shadow same-named ones. TMPDIR gives
            // the child its own temp folder, so tests can inspect what it leaves behind.
            var process = Start("mono", typeof(Mixpanel).Assembly.Location, text, "MONO_REGISTRY_PATH", registry, "UPDATER_URL", url + "/update.xml",
                "MIXPANEL_URL", url, "PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"), "TMPDIR", temp ?? NewFolder());
            Assert.True(process.WaitForExit(60000), "Updater did not end");
            // The parameterless WaitForExit also waits for the redirected output events to drain,
            // so text is complete before it is read.
            process.WaitForExit();
            output = text.ToString();
            return process.ExitCode;
        }

        [Fact]
        public void UpdateIsApplied()
        {
            using (var server = new Server())
            {
                // A file that is already in the temporary folder is neither overwritten nor deleted by the update.
                var temp = NewFolder();
                var other = Path.Combine(temp, "abs.msi");
                File.WriteAllText(other, "other");
                string output;
                Assert.Equal(0, RunUpdater(StandInRegistry, server.Url, out output, temp));
                Assert.Contains("executed with the code 0", output);
                // Only the file created beforehand remains, so the downloaded package was neither
                // kept beside it nor written over it.
                Assert.Equal(new[] { other }, Directory.GetFiles(temp));
                Assert.Equal("other", File.ReadAllText(other));
                var served = server.Output();
                Assert.Contains("GET /package.msi", served);
                Assert.Contains("{\"event\": \"Updater Launched\"", served);
                // The test expects the event's distinct_id to be ProductIdMD5 and its token to be
                // the literal YOUR_MIXPANEL_TOKEN.
                Assert.Contains("\"distinct_id\": \"" + ProductIdMD5 + "\", \"token\": \"YOUR_MIXPANEL_TOKEN\"", served);
            }
        }

        [Fact]
        public void FailedInstallEndsWithInstallersCode()
        {
            // An empty package.msi makes the install fail.
            using (var server = new Server(""))
            {
                string output;
                // On Unix a child's exit status keeps only its low 8 bits, so an installer code of
                // 1619 arrives as 1619 % 256 = 83.
                Assert.Equal(1619 % 256, RunUpdater(StandInRegistry, server.Url, out output));
                Assert.Contains("Failed", output);
            }
        }

        [Theory]
        [InlineData("2.0.0")]
        [InlineData(null)]
        public void UpdateIsNotApplicableWhenInstalledIsNotOlderOrProductIsMissing(string installedVersion)
        {
            using (var server = new Server())
            {
                string output;
                // "2.0.0" equals the announced version, so the installed one is not older. For
                // null, an empty folder gives a registry without the product key.
                Assert.Equal(0, RunUpdater(installedVersion == null ? NewFolder() : Registry(installedVersion), server.Url, out output));
                Assert.Contains("Update is not applicable", output);
                // The package must never be requested when the update does not apply.
                Assert.DoesNotContain("package.msi", server.Output());
            }
        }

        [Fact]
        public void UpdateInformationThatCannotBeLoadedEndsWithOne()
        {
            string output;
            // Nothing listens on the fresh port, so fetching update.xml fails.
            Assert.Equal(1, RunUpdater(StandInRegistry, "http://127.0.0.1:" + FreePort(), out output));
            Assert.Contains("Problem during XML loading", output);
        }

        [Fact]
        public void UpdateInformationWithoutPackageEndsWithOne()
        {
            // update.xml has no package element, so no version or URL can be read.
            using (var server = new Server(updateXml: "<versioninfo><other version=\"2.0.0\"/></versioninfo>"))
            {
                string output;
                Assert.Equal(1, RunUpdater(StandInRegistry, server.Url, out output));
                Assert.Contains("Problem during getting info from XML", output);
            }
        }

        [Fact]
        public void TrackSendsParametersBesideMachineProperties()
        {
            using (var server = new Server())
            {
                // Mixpanel runs inside the test process here, so the variables are set on it
                // directly. They stay set for any later test in the same process.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", StandInRegistry);
                Environment.SetEnvironmentVariable("MIXPANEL_URL", server.Url);
                new Mixpanel("token").track("Test Event", new Dictionary<string, string> { { "Source", "test" } });
                var served = server.Output();
                // The caller's properties come first, followed by the machine properties, with
                // distinct_id and token last.
                Assert.Contains("{\"event\": \"Test Event\", \"properties\": {\"Source\": \"test\", \"$os\": ", served);
                Assert.Contains("\"IE Version\": \"11\", \"Default Browser\": \"Internet Explorer\", \"distinct_id\": \"" + ProductIdMD5 + "\", \"token\": \"token\"}}", served);
            }
        }
    }
}
