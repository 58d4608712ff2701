using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CynoVan.IISMonitor.Tests
{
    /// <summary>
    /// Runs the engine as the start command does: from the stand-in %WINDIR%, with the stand-in
    /// IIS sites under a private %SystemDrive% and a private Desktop, behind a started trial.
    /// </summary>
    internal static class EngineHost
    {
        /// <summary>
        /// The build output sits five folders below the repository root; scripts and powershell.exe
        /// are resolved from that root.
        /// </summary>
        internal static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// One folder per test run, shared by every test in the assembly, so log files one test
        /// leaves behind can be seen by later tests.
        /// </summary>
        internal static readonly string SystemDrive = Path.Combine(Path.GetTempPath(), "iismonitor-systemdrive-" + Guid.NewGuid().ToString("N"));

        internal static EngineManager Create(out string desktop)
        {
            // The working directory and environment variables belong to the whole process, which
            // is why the assembly attribute above turns off parallel tests.
            Environment.CurrentDirectory = Path.Combine(Repository, "stubs", "Windows");
            Environment.SetEnvironmentVariable("SystemDrive", SystemDrive);
            // Creation fails here if the trial does not allow running, before any engine call is
            // made.
            Assert.True(LicensingService.StartTrialAsync().Result.CanRun);
            // Each call gets its own desktop, so every test has its own results folder while
            // SystemDrive stays shared.
            desktop = Path.Combine(Path.GetTempPath(), "iismonitor-desktop-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(desktop);
            return new EngineManager(desktop);
        }
    }

    public class EngineTests
    {
        [Fact]
        public void PreparedEngineIsRemovedQuietlyOnClose()
        {
            string desktop;
            EngineManager engine = EngineHost.Create(out desktop);
            engine.EnsureInstalled();
            string settings = File.ReadAllText(Path.Combine(ProductPaths.EngineRoot, "Config", "settings.json"));
            // The settings file must contain this exact quoted version string.
            Assert.Contains("\"3.0.20-E-HIGHLOAD-HF6-RAMSAFE2-QATTN1-NET2-FLICKER1\"", settings);
            // The file name is the assertion message, so a failure names the missing file.
            foreach (string script in new[] { "MonitorCore.ps1", "IISMonitor.Common.psm1", "Install-Engine.ps1", "Start-Monitor.ps1", "Stop-Monitor.ps1", "TaskRunner.ps1", "Uninstall-Engine.ps1", "IISMonitor.Runtime.exe" })
                Assert.True(File.Exists(Path.Combine(ProductPaths.EngineRoot, script)), script);
            // Preparing again over a prepared engine is allowed.
            engine.EnsureInstalled();

            // The removal report is plain text; any of the three markers, in any case, means the
            // removal was not quiet.
            string removal = engine.StopAndRemove();
            Assert.DoesNotContain("WARNING", removal, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("INCOMPLETE", removal, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("FORCED", removal, StringComparison.OrdinalIgnoreCase);
            Assert.False(Directory.Exists(ProductPaths.EngineRoot));
            // The status file on the desktop stays after the engine root is gone and must show the
            // stopped state.
            Assert.Contains("State: STOPPED", File.ReadAllText(Path.Combine(desktop, "AI Creations Now IIS Monitor Results", "Current", "TASK_STATUS.txt")));
            // The installer's cleanup then finds nothing left.
            Assert.Equal(0, InstalledApplication.Run(new[] { "--uninstall-cleanup" }));
        }

        [Fact]
        public void StandInSitesAreCompatibleLimitedAndBlocked()
        {
            string desktop;
            EngineManager engine = EngineHost.Create(out desktop);
            var profiles = IisLoggingCompatibility.ParseProfiles(engine.GetIISSiteProfilesJson());
            Assert.Equal(3, profiles.Count);
            // Each site is evaluated alone, so one site's blocker cannot hide another site's
            // limited or compatible result.
            var results = profiles.Select(profile => IisLoggingCompatibility.Evaluate(new[] { profile })).ToList();
            // The three sites must split one each into compatible, limited and blocked.
            Assert.Equal(1, results.Count(r => !r.BlocksStart && !r.HasLimitedReports));
            Assert.Equal(1, results.Count(r => !r.BlocksStart && r.HasLimitedReports));
            Assert.Equal(1, results.Count(r => r.BlocksStart));
        }

        [Fact]
        public void StartUpRefusesUnknownArguments()
        {
            // Exit code 2 for anything other than exactly one argument "--uninstall-cleanup" in
            // this case; extra arguments and upper case are refused.
            Assert.Equal(2, InstalledApplication.Run(new[] { "foo" }));
            Assert.Equal(2, InstalledApplication.Run(new[] { "--uninstall-cleanup", "now" }));
            Assert.Equal(2, InstalledApplication.Run(new[] { "--UNINSTALL-CLEANUP" }));
        }
    }

    public class NetworkScopeRulesTests
    {
        [Fact]
        public void EachEndpointPairFallsInTheFirstScopeWhoseRuleHolds()
        {
            // Local address, remote address, scope; the server's selected IPs are 192.0.2.2/24 and 2001:db8:1::2/64.
            string[][] cases =
            {
                new[] { "192.0.2.2", "127.0.0.1", "LOCAL_MULTICAST" }, new[] { "169.254.7.1", "192.0.2.9", "LOCAL_MULTICAST" },
                new[] { "192.0.2.2", "224.0.0.251", "LOCAL_MULTICAST" }, new[] { "192.0.2.2", "192.0.2.255", "LOCAL_MULTICAST" },
                new[] { "2001:db8:1::2", "ff02::1:2", "LOCAL_MULTICAST" }, new[] { "fe80::1", "fe80::2", "LOCAL_MULTICAST" },
                new[] { "198.51.100.7", "192.0.2.9", "OTHER_SERVER_IP" }, new[] { "2001:db8:9::1", "2001:db8:1::9", "OTHER_SERVER_IP" },
                new[] { "192.0.2.2", "192.0.2.200", "LAN" }, new[] { "::ffff:192.0.2.2", "::ffff:192.0.2.7", "LAN" },
                new[] { "2001:db8:1::2", "2001:db8:1::ffff", "LAN" },
                new[] { "192.0.2.2", "10.255.255.53", "PRIVATE_ROUTED_VPN" }, new[] { "192.0.2.2", "100.64.0.1", "PRIVATE_ROUTED_VPN" },
                new[] { "2001:db8:1::2", "fd12::1", "PRIVATE_ROUTED_VPN" },
                new[] { "192.0.2.2", "192.0.3.1", "EXTERNAL" }, new[] { "192.0.2.2", "172.32.0.1", "EXTERNAL" },
                new[] { "2001:db8:1::2", "2001:db8:1:1::1", "EXTERNAL" }, new[] { "192.0.2.2", "104.16.0.1", "EXTERNAL" }
            };
            // One Get-NetworkScope call per case, joined with ';', so each case prints exactly one
            // line and in the order of the cases.
            string script = "Import-Module '" + Path.Combine(EngineHost.Repository, "src", "Engine", "IISMonitor.Common.psm1") + "'; " +
                "$t = New-ServerTopology 'eth0' @([pscustomobject]@{ Address = [Net.IPAddress]'192.0.2.2'; PrefixLength = 24 }, " +
                "[pscustomobject]@{ Address = [Net.IPAddress]'2001:db8:1::2'; PrefixLength = 64 }); " +
                string.Join("; ", cases.Select(c => "Get-NetworkScope '" + c[0] + "' '" + c[1] + "' $t"));
            // The powershell.exe under the repository's stubs folder is used, not the system one.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(EngineHost.Repository, "stubs", "Windows", "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                // Output can only be redirected when the shell is not used to start the process.
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child;
                // Trim removes the '\r' of CRLF line ends.
                string[] scopes = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToArray();
                process.WaitForExit();
                // Order matters: the n-th output line is compared with the n-th case.
                Assert.Equal(cases.Select(c => c[2]), scopes);
            }
        }
    }

    public class CompatibilityRulesTests
    {
        /// <summary>
        /// The default flags hold every core and optional field, so an unchanged profile is fully
        /// compatible with an empty report.
        /// </summary>
        private static IisSiteLoggingProfile Profile(string flags = "Date, Time, ClientIP, Method, UriStem, HttpStatus, Win32Status, BytesSent, BytesRecv, TimeTaken, UserAgent, HttpSubStatus")
        {
            return new IisSiteLoggingProfile { SiteName = "Site", LogEnabled = true, LogFormat = "W3C", LogTargetW3C = "File, ETW", LogExtFileFlags = flags, HttpLoggingFeatureState = "Enabled" };
        }

        [Fact]
        public void EachBlockerStopsTheStart()
        {
            IisSiteLoggingProfile featureOff = Profile(); featureOff.HttpLoggingFeatureState = "Disabled (not installed)";
            IisSiteLoggingProfile loggingOff = Profile(); loggingOff.LogEnabled = false;
            IisSiteLoggingProfile iisFormat = Profile(); iisFormat.LogFormat = "IIS";
            IisSiteLoggingProfile etwOnly = Profile(); etwOnly.LogTargetW3C = "ETW";
            // Lower-case names still match: only HttpStatus is reported missing, so Date, Time,
            // Method and UriStem are accepted as written here.
            IisSiteLoggingProfile noStatus = Profile("date,time,method,uristem");
            Assert.Contains("HTTP Logging feature is disabled", IisLoggingCompatibility.Evaluate(new[] { featureOff }).Report);
            Assert.Contains("logging is disabled", IisLoggingCompatibility.Evaluate(new[] { loggingOff }).Report);
            Assert.Contains("log format is IIS", IisLoggingCompatibility.Evaluate(new[] { iisFormat }).Report);
            Assert.Contains("ETW-only", IisLoggingCompatibility.Evaluate(new[] { etwOnly }).Report);
            Assert.Contains("missing core W3C field(s): HttpStatus.", IisLoggingCompatibility.Evaluate(new[] { noStatus }).Report);
            // An empty site list blocks the start.
            Assert.True(IisLoggingCompatibility.Evaluate(new IisSiteLoggingProfile[0]).BlocksStart);
        }

        [Fact]
        public void MissingOptionalFieldsOnlyLimitReports()
        {
            // Spaces around names and empty entries are ignored, and an empty log target does not
            // block.
            IisSiteLoggingProfile emptyTarget = Profile(" Date ,Time,,Method,UriStem,HttpStatus"); emptyTarget.LogTargetW3C = "";
            IisLoggingCompatibilityResult limited = IisLoggingCompatibility.Evaluate(new[] { emptyTarget });
            Assert.False(limited.BlocksStart);
            Assert.True(limited.HasLimitedReports);
            // Missing optional fields are listed in this order.
            Assert.Contains("ClientIP, BytesSent, BytesRecv, TimeTaken, UserAgent, HttpSubStatus, Win32Status", limited.Report);
            IisLoggingCompatibilityResult full = IisLoggingCompatibility.Evaluate(new[] { Profile() });
            Assert.False(full.BlocksStart || full.HasLimitedReports);
            Assert.Equal(string.Empty, full.Report);
        }
    }
}
