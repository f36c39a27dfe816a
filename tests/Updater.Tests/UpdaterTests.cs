using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using InstallationMixpanelTracker;
using Xunit;

namespace Updater.Tests
{
    // Runs Updater.exe as its users do, a child process under mono, against the stand-ins in stubs/.
    // The tests of one class run one after another.
    public class UpdaterTests
    {
        static readonly string Stubs = FindStubs();
        static readonly string UpdaterExe = typeof(Mixpanel).Assembly.Location;

        static string FindStubs()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(dir, "stubs");
        }

        static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // A registry folder in the form MONO_REGISTRY_PATH reads, with the product installed at the given version.
        static string Registry(string installedVersion)
        {
            var dir = NewFolder();
            var key = Path.Combine(dir, "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "product");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"DisplayName\" type=\"string\">Dalrotia Browser Safety</value>" +
                "<value name=\"DisplayVersion\" type=\"string\">" + installedVersion + "</value></values>");
            return dir;
        }

        // The stand-in update server, serving an update folder of its own.
        class Server : IDisposable
        {
            public readonly int Port = FreePort();
            public readonly string Folder = NewFolder();
            readonly StringBuilder output = new StringBuilder();
            Process process;

            public Server(string updateXml = null, string package = "package")
            {
                File.WriteAllText(Path.Combine(Folder, "update.xml"), updateXml ??
                    "<versioninfo><package version=\"2.0.0\">http://127.0.0.1:" + Port + "/package.msi</package></versioninfo>");
                File.WriteAllText(Path.Combine(Folder, "package.msi"), package);
                process = Start("python3", "\"" + Path.Combine(Stubs, "server.py") + "\" \"" + Folder + "\" " + Port, output);
                for (var i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", Port).Close(); return; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
            }

            public string Url { get { return "http://127.0.0.1:" + Port; } }

            // What the stand-in printed and logged; stops it.
            public string Output()
            {
                Dispose();
                return output.ToString();
            }

            public void Dispose()
            {
                if (process.HasExited) return;
                process.Kill();
                process.WaitForExit();
            }
        }

        static Process Start(string fileName, string arguments, StringBuilder output, params string[] environment)
        {
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            for (var i = 0; i < environment.Length; i += 2)
                info.EnvironmentVariables[environment[i]] = environment[i + 1];
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        // Runs Updater.exe under mono; returns its exit code and output.
        static Tuple<int, string> RunUpdater(string registry, string updaterUrl)
        {
            var output = new StringBuilder();
            var process = Start("mono", "\"" + UpdaterExe + "\"", output,
                "MONO_REGISTRY_PATH", registry,
                "UPDATER_URL", updaterUrl,
                "TMPDIR", NewFolder());
            Assert.True(process.WaitForExit(60000), "Updater did not end");
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output.ToString());
        }

        [Theory]
        [InlineData("2.0.0")]
        [InlineData(null)]
        public void UpdateIsNotApplicableWhenInstalledIsNotOlderOrProductIsMissing(string installedVersion)
        {
            using (var server = new Server())
            {
                var run = RunUpdater(installedVersion == null ? NewFolder() : Registry(installedVersion), server.Url + "/update.xml");
                Assert.Equal(0, run.Item1);
                Assert.Contains("Update is not applicable", run.Item2);
                Assert.DoesNotContain("package.msi", server.Output());
            }
        }

        [Fact]
        public void UpdateInformationThatCannotBeLoadedEndsWithOne()
        {
            var run = RunUpdater(Registry("1.0.0"), "http://127.0.0.1:" + FreePort() + "/update.xml");
            Assert.Equal(1, run.Item1);
            Assert.Contains("Problem during XML loading", run.Item2);
        }

        [Fact]
        public void UpdateInformationWithoutPackageEndsWithOne()
        {
            using (var server = new Server("<versioninfo><other version=\"2.0.0\"/></versioninfo>"))
            {
                var run = RunUpdater(Registry("1.0.0"), server.Url + "/update.xml");
                Assert.Equal(1, run.Item1);
                Assert.Contains("Problem during getting info from XML", run.Item2);
            }
        }
    }
}
