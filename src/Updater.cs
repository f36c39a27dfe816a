/*
 * Checks an installed application's version against one published in a remote XML document and,
 * when the remote one is newer, installs it. Main reads the installed version from the registry
 * uninstall entries through AppInstalledDetector. It then reads the package element for a version
 * and download address, and stops unless the installed version exists and is older. It kills other
 * processes sharing this executable's name, sends an "Updater Launched" event through Mixpanel,
 * and waits until no iexplore process remains. Finally it runs the downloaded MSI silently with
 * msiexec and exits with msiexec's code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

using Microsoft.Win32;

using InstallationMixpanelTracker;

namespace Updater
{
    class AppInstalledDetector
    {
        /// <summary>
        /// Scans the native uninstall list and then the 32-bit one, returning DisplayVersion of the
        /// first entry whose DisplayName equals nameToSearch exactly (case-sensitive). Returns null
        /// if nothing matches or neither list exists. Because the native list is searched first, a
        /// match there wins.
        /// </summary>
        public static string GetVersion(string nameToSearch)
        {
            RegistryKey rk = Registry.LocalMachine;

            string[] subKeys = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };

            foreach (string subKey in subKeys)
            {
                RegistryKey uninstallKey = rk.OpenSubKey(subKey);
                if (uninstallKey == null)
                    continue;
                // Subkey names are copied before the parent key is closed; each entry is then
                // reopened by its full path from the LocalMachine root.
                string[] appKeyNames = uninstallKey.GetSubKeyNames();
                uninstallKey.Close();
                foreach (string appKeyName in appKeyNames)
                {
                    using (RegistryKey skApp = rk.OpenSubKey(subKey + @"\" + appKeyName))
                    {
                        // An entry that cannot be opened is skipped rather than ending the scan.
                        if (skApp == null)
                            continue;
                        string appDisplayName = (string)skApp.GetValue("DisplayName");
                        if (appDisplayName == nameToSearch)
                        {
                            // A matching entry without a DisplayVersion value yields null, the
                            // same result as no match.
                            return (string)skApp.GetValue("DisplayVersion");
                        }
                    }
                }

            }
            return null;
        }
    }
}

namespace InstallationMixpanelTracker
{
    public class Mixpanel
    {
        /// <summary>
        /// Filled once by the constructor and embedded in the properties of every event this
        /// instance sends.
        /// </summary>
        string APIKey;
        string MachineID;
        string OS_Version;
        string IE_Version;
        string DefaultBrowser;

        public Mixpanel(string APIKey)
        {
            this.APIKey = APIKey;
            // ProductId is hashed later into distinct_id, so every event from one Windows
            // installation carries the same id.
            this.MachineID = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId", "").ToString();
            this.IE_Version = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer", "svcVersion", "").ToString();
            // Only the major number is kept, so "11.0.9600.18665" becomes "11"; an empty value
            // stays "" because Version cannot parse an empty string.
            if(this.IE_Version != "")
                this.IE_Version = new Version(IE_Version).Major.ToString();
            this.DefaultBrowser = GetDefaultBrowser();

            // ToString(2) keeps major.minor, e.g. 6.1.7601 gives "6.1" and so "Windows 7";
            // anything other than 6.0, 6.1 or 6.2 reports "Other".
            switch (System.Environment.OSVersion.Version.ToString(2))
            {
                case "6.0":
                    this.OS_Version = "Windows Vista";
                    break;
                case "6.1":
                    this.OS_Version = "Windows 7";
                    break;
                case "6.2":
                    this.OS_Version = "Windows 8";
                    break;
                default:
                    this.OS_Version = "Other";
                    break;
            }
        }

        /// <summary>
        /// Builds the event's properties object as JSON text. distinct_id is the MD5 of MachineID
        /// as 32 lowercase hex characters, with BitConverter's dashes removed. Each extra parameter
        /// becomes its own "key":"value", line.
        /// </summary>
        private string properties (Dictionary<string,string> parameters)
        {
            var md5 = System.Security.Cryptography.MD5.Create();
            var distinctID = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(MachineID))).Replace("-", "").ToLower();

            string parametersString = "";

            if(parameters != null)
                parametersString = String.Join("\n", parameters.Select(x => "\"" + x.Key +"\":\"" + x.Value + "\",").ToArray()); 

            // Doubled braces are literal braces in String.Format; {5} comes first so each extra
            // pair's trailing comma is followed by the fixed "$os" field.
            return String.Format(@"
                  {{
                    {5}
                    ""$os"": ""{0}"",
                    ""IE Version"": ""{1}"",
                    ""Default Browser"": ""{2}"",
                    ""distinct_id"": ""{3}"",
                    ""token"": ""{4}""
                  }}", OS_Version, IE_Version, DefaultBrowser, distinctID, APIKey, parametersString);
        }

        /// <summary>
        /// Sends one event through Mixpanel's GET track endpoint: JSON, then UTF-8 bytes, then
        /// Base64, then URL-encoded into the data parameter. The base address comes from
        /// MIXPANEL_URL when set, otherwise the public API host. Network errors reach the caller,
        /// and Main catches them.
        /// </summary>
        public void track (string EventName, Dictionary<string,string> parameters = null)
        {
            var jsonData = String.Format("{{\"event\": \"{0}\", \"properties\": {1} }}", EventName, properties(parameters));
            var bytes = Encoding.UTF8.GetBytes(jsonData);
            var base64Encoded = Convert.ToBase64String(bytes);
            var requestString = System.Web.HttpUtility.UrlEncode(base64Encoded);
            var requestUrl = String.Format("{0}/track/?data={1}", System.Environment.GetEnvironmentVariable("MIXPANEL_URL") ?? "https://api.mixpanel.com", requestString);

            // The response body is ignored; only a completed request matters.
            using (var client = new WebClient())
                client.DownloadString(requestUrl);
        }

        /// <summary>
        /// Labels the current user's http handler by searching its UserChoice ProgId for substrings
        /// in a fixed order. For example, "ChromeHTML" gives Chrome and "FirefoxURL" gives Firefox.
        /// A missing key or value leaves "Internet Explorer", and an unmatched ProgId gives
        /// "Other".
        /// </summary>
        private string GetDefaultBrowser()
        {
            string browser = "Internet Explorer";
            using (RegistryKey userChoiceKey =
           Registry.CurrentUser.OpenSubKey(
             @"Software\Microsoft\Windows\Shell\Associations\" +
             @"UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey != null)
                {
                    object progIdValue = userChoiceKey.GetValue("Progid");
                    if (progIdValue != null)
                    {
                        if (progIdValue.ToString().ToLower().Contains("chrome"))
                            browser = "Chrome";
                        else if (progIdValue.ToString().ToLower().Contains("firefox"))
                            browser = "Firefox";
                        else if (progIdValue.ToString().ToLower().Contains("safari"))
                            browser = "Safari";
                        else if (progIdValue.ToString().ToLower().Contains("opera"))
                            browser = "Opera";
                        else if (progIdValue.ToString().ToLower().Contains("ie"))
                            browser = "Internet Explorer";
                        else
                            browser = "Other";
                    }
                }
            }
            return browser;
        }


    }
}

namespace Updater {
    class Program
    {
        /// <summary>
        /// The UPDATER_URL environment variable, when set, replaces the default update XML
        /// location.
        /// </summary>
        static string url = Environment.GetEnvironmentVariable("UPDATER_URL") ?? "http://install.updates.example/package/abs/ie/update.xml";
        static string productName = "Dalrotia Browser Safety";
        static string MixpanelAPIKey = "YOUR_MIXPANEL_TOKEN";

        /// <summary>
        /// Exits with 1 when update info cannot be read, returns normally when no update applies,
        /// and otherwise exits with msiexec's exit code.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Updating " + productName);

            Console.Write("Getting installed version... ");


            System.Version installed = GetInstalledVersion();
            Console.WriteLine(installed);

            Console.Write("Getting newsest version... ");
            Package actual = GetActualPackage();

            if (actual == null || actual.Version == null)
            {
                Environment.Exit(1);
            }

            Console.WriteLine(actual.Version);

            Console.Write("Comparing versions... ");
            // A null installed version means the product was not found, so nothing is installed.
            // An equal or newer version also stops here. For example, installed 1.2.0 against
            // 1.3.0 compares negative and proceeds.
            if (installed == null || installed.CompareTo(actual.Version) >= 0)
            {
                Console.WriteLine("Update is not applicable. Exiting.");
                return;
            }
            else
            {
                Console.WriteLine("OK");
            }

            Console.Write("Shutting down other updaters... ");
            ShutDownOtherUpdaters();
            Console.WriteLine("OK");

            Console.Write("Sending updating events... ");
            // A telemetry failure is printed but does not stop the update.
            try
            {
                MixpanelTrack();
                Console.WriteLine("OK");
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed");
                Console.WriteLine(e.ToString());
            }
            
            Console.Write("Waiting for IE to be closed... ");
            // Polls every two seconds with no limit; installation begins only once no process
            // named iexplore is running.
            while (Process.GetProcessesByName("iexplore").Length > 0)
            {
                Console.Write(".");
                Thread.Sleep(2000);
            }
            Console.WriteLine("OK");

            Console.Write("Installing package... ");

            int exitCode = InstallPackage(actual);

            Console.WriteLine(exitCode == 0 ? "OK" : "Failed");

            Environment.Exit(exitCode);
        }

        static void MixpanelTrack ()
        {
            var m = new Mixpanel(MixpanelAPIKey);
            m.track("Updater Launched");
        }

        // kill conflicting updaters
        static void ShutDownOtherUpdaters()
        {
            var current = Process.GetCurrentProcess();
            var allSameProcess = Process.GetProcessesByName(current.ProcessName);
            foreach (var p in allSameProcess)
            {
                if (p.Id != current.Id)
                {
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// Downloads the package to a temporary .msi file and runs msiexec /i on it with /quiet
        /// under the runas verb, which requests elevation. It waits for msiexec to exit, deletes
        /// the file, and returns the exit code.
        /// </summary>
        static int InstallPackage(Package package)
        {
            Console.WriteLine("installing package from " + package.DownloadUri);
            using (var client = new WebClient())
            {
                // GetRandomFileName gives a name such as "a1b2c3d4.e5f", and ChangeExtension turns
                // it into "a1b2c3d4.msi".
                var fileInfo = new FileInfo(Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), ".msi")));
                client.DownloadFile(package.DownloadUri, fileInfo.FullName);
                var process = new Process();

                Console.WriteLine("downloaded to " + fileInfo.FullName);
                process.StartInfo.FileName = "msiexec";
                process.StartInfo.Verb = "runas";
                process.StartInfo.Arguments = string.Format("{0} \"{1}\" {2}", "/i", fileInfo.FullName, "/quiet");
                Console.WriteLine("starting msi");
                process.Start();
                process.WaitForExit();
                Console.WriteLine("executed with the code " + process.ExitCode);
                File.Delete(fileInfo.FullName);
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Returns null when the product has no uninstall entry; a DisplayVersion that is not
        /// dotted numbers makes the Version constructor throw.
        /// </summary>
        static Version GetInstalledVersion()
        {
            string appVersion = AppInstalledDetector.GetVersion(productName);
            if (appVersion == null)
                return null;
            return new Version(appVersion);
        }

        /// <summary>
        /// Returns null if loading fails or no versioninfo/package element exists. For
        /// &lt;versioninfo&gt;&lt;package version="2.1.0"&gt; address
        /// &lt;/package&gt;&lt;/versioninfo&gt;, Version becomes 2.1.0 and DownloadUri the trimmed
        /// element text. When several attribute names contain "version", the last one wins.
        /// </summary>
        static Package GetActualPackage()
        {
            var p = new Package();
            System.Version foundVersion = null;
            XmlDocument doc = new XmlDocument();
            // With no resolver and DTDs ignored, the loader fetches no external entities or DTDs
            // while reading the update document.
            doc.XmlResolver = null;
            try
            {
                Console.WriteLine("loading update XML from " + url);
                using (var reader = XmlReader.Create(url, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                    doc.Load(reader);
            }
            catch
            {
                Console.WriteLine("Problem during XML loading");
                return null;
            }
            // descendant-or-self finds versioninfo whether it is the root element or nested
            // deeper.
            XmlNode packageNode = doc.SelectSingleNode("descendant-or-self::versioninfo/package");

            if (packageNode == null)
            {
                Console.WriteLine("Problem during getting info from XML");
                return null;
            }

            foreach (XmlAttribute a in packageNode.Attributes)
            {
                if (a.LocalName.Contains("version"))
                {
                    foundVersion = new Version(a.Value);
                }
            }
            p.Version = foundVersion;
            p.DownloadUri = new Uri(packageNode.InnerText.Trim());

            return p;
        }
    }

    /// <summary>
    /// Version stays null when no matching attribute exists, which Main treats like a failed
    /// lookup.
    /// </summary>
    class Package
    {
        public System.Version Version;
        public Uri DownloadUri;
    }
}
