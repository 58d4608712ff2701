using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CynoVan.IISMonitor.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// 64 hex characters; replacing '0' with '1' gives another machine's id.
        /// </summary>
        private const string MachineId = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        /// <summary>
        /// All times in these tests are offsets from this instant.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Refuses every activation with the configured reason, so reason-to-message mapping is
        /// tested without a network.
        /// </summary>
        private sealed class ReasonTransport : ILicensingTransport
        {
            internal string Reason;
            public LicensingServerResult Activate(string code, string machineId, string installId) { return new LicensingServerResult { Approved = false, Reason = Reason }; }
        }

        /// <summary>
        /// The clock is a delegate, so a test moves time by assigning its captured local variable.
        /// </summary>
        private static LicensingEngine Engine(string folder, Func<DateTime> now, ILicensingTransport transport = null)
        {
            return new LicensingEngine(new LicensingFileStore(folder), transport, MachineId, now);
        }

        private static string NewFolder()
        {
            // A fresh folder per test keeps one test's records from affecting another.
            string folder = Path.Combine(Path.GetTempPath(), "iismonitor-licensing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task StartingTheTrialGrantsAccess()
        {
            // This goes through LicensingService and the real ProductPaths.Root, not a private
            // folder.
            LicenseSnapshot started = await LicensingService.StartTrialAsync();
            Assert.True(started.CanRun, started.Message);
            LicenseSnapshot access = LicensingService.CheckAccess();
            Assert.Equal(LicenseStatus.TrialActive, access.Status);
            Assert.True(File.Exists(Path.Combine(ProductPaths.Root, "trial.json")));
        }

        [Fact]
        public void TrialEndsAfterTwoDays()
        {
            string folder = NewFolder();
            DateTime now = Start;
            LicensingEngine engine = Engine(folder, () => now);
            LicenseSnapshot started = engine.StartTrial();
            Assert.Equal(LicenseStatus.TrialActive, started.Status);
            // Two days at the start; 30 h later 18 h remain and still count as 1 day; at exactly
            // 48 h the trial has ended.
            Assert.Equal(2, started.DaysRemaining);
            now = Start.AddHours(30);
            Assert.Equal(1, engine.CheckAccess().DaysRemaining);
            now = Start.AddHours(48);
            Assert.Equal(LicenseStatus.TrialExpired, engine.CheckAccess().Status);
            // An ended trial is neither restarted nor revived by a later start request.
            Assert.Equal(LicenseStatus.TrialExpired, engine.StartTrial().Status);
        }

        [Fact]
        public void RollingTheClockBackExpiresTheTrialForGood()
        {
            string folder = NewFolder();
            DateTime now = Start;
            LicensingEngine engine = Engine(folder, () => now);
            engine.StartTrial();
            now = Start.AddHours(10);
            Assert.True(engine.CheckAccess().CanRun);
            // A small step back, such as a clock sync, is tolerated.
            now = Start.AddHours(10).AddMinutes(-3);
            Assert.True(engine.CheckAccess().CanRun);
            // One hour behind the latest time seen is past the tolerance, while 3 minutes is
            // within it.
            now = Start.AddHours(9);
            Assert.Equal(LicenseStatus.TrialExpired, engine.CheckAccess().Status);
            // Moving the clock forward again does not restore the trial.
            now = Start.AddHours(11);
            Assert.Equal(LicenseStatus.TrialExpired, engine.CheckAccess().Status);
        }

        [Fact]
        public void TamperedOrMissingRecordsBlockInsteadOfRestartingTheTrial()
        {
            string folder = NewFolder();
            DateTime now = Start;
            Engine(folder, () => now).StartTrial();
            string trial = Path.Combine(folder, "trial.json");
            string original = File.ReadAllText(trial);
            string later = (Start.AddHours(40).Ticks).ToString();
            // Only the stored start ticks are moved 40 h later, so the record no longer checks out
            // and is blocked, not treated as a new trial.
            File.WriteAllText(trial, original.Replace(Start.Ticks.ToString(), later));
            Assert.Equal(LicenseStatus.Blocked, Engine(folder, () => now).CheckAccess().Status);
            // Another machine's records are not honoured either.
            File.WriteAllText(trial, original);
            Assert.Equal(LicenseStatus.Blocked, new LicensingEngine(new LicensingFileStore(folder), null, MachineId.Replace('0', '1'), () => now).CheckAccess().Status);
            File.Delete(trial);
            // Deleting the record does not allow a fresh trial, and no new record is written.
            LicenseSnapshot afterDelete = Engine(folder, () => now).StartTrial();
            Assert.Equal(LicenseStatus.Blocked, afterDelete.Status);
            Assert.False(File.Exists(trial));
        }

        [Fact]
        public async Task RefusedKeyLeavesNothingStored()
        {
            LicenseSnapshot before = LicensingService.CheckAccess();
            string received = null;
            using (HttpListener listener = new HttpListener())
            {
                // The test expects activation requests at this loopback address; the listener
                // answers exactly one request.
                listener.Prefixes.Add("http://127.0.0.1:18765/activate/");
                listener.Start();
                Task serve = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    // The request body is kept to check the code and product version that were
                    // sent.
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) received = reader.ReadToEnd();
                    byte[] body = Encoding.UTF8.GetBytes("{\"Approved\":false,\"Reason\":\"INVALID_OR_REVOKED\"}");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                LicenseSnapshot refused = await LicensingService.ActivateAsync("1234567890");
                // Awaiting the handler makes sure 'received' is set before it is checked.
                await serve;
                Assert.False(refused.CanRun);
                Assert.Equal("This license key is invalid, inactive, or has been deactivated.", refused.Message);
            }
            Assert.Contains("\"Code\":\"1234567890\"", received);
            Assert.Contains(LicensingEngine.ProductVersion, received);
            // A refused key stores no registration and leaves the status as it was.
            Assert.False(File.Exists(Path.Combine(ProductPaths.Root, "registration.json")));
            Assert.Equal(before.Status, LicensingService.CheckAccess().Status);
        }

        [Fact]
        public async Task UnreachableServiceAsksForAConnection()
        {
            // No listener runs here, so the same address cannot be reached.
            LicenseSnapshot result = await LicensingService.ActivateAsync("1234567890");
            Assert.Equal(LicenseStatus.ConnectionRequired, result.Status);
            Assert.StartsWith("The activation service could not be reached.", result.Message);
            // A key that is not 10 digits is refused with this message.
            Assert.Equal("Enter exactly 10 digits from your license key.", (await LicensingService.ActivateAsync("12345")).Message);
        }

        [Fact]
        public void ReasonCodesMapToTheirMessages()
        {
            ReasonTransport transport = new ReasonTransport();
            LicensingEngine engine = Engine(NewFolder(), () => Start, transport);
            // The reason is matched after trimming and in any case.
            transport.Reason = " already_bound ";
            Assert.Equal("This license key is already registered to another computer.", engine.Activate("1234567890").Message);
            transport.Reason = "RATE_LIMITED";
            Assert.Equal("Too many activation requests were received. Wait one minute and try again.", engine.Activate("1234567890").Message);
            // A missing reason gets the generic message.
            transport.Reason = null;
            Assert.Equal("The licensing service did not approve this license key. Check the key and try again.", engine.Activate("1234567890").Message);
        }
    }
}
