using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CynoVan.IISMonitor
{
    /// <summary>
    /// CanRun and the activation artwork both hinge on these values; NotStarted alone shows the
    /// welcome image.
    /// </summary>
    internal enum LicenseStatus
    {
        NotStarted,
        TrialActive,
        TrialExpired,
        Registered,
        Blocked,
        ConnectionRequired
    }

    internal interface ILicensingTransport {
        LicensingServerResult Activate(string code, string machineId, string installId);
    }
    internal interface ILicensingStore
    {
        LicensingRegistration ReadRegistration();
        void WriteRegistration(LicensingRegistration state);
        LicensingTrial ReadTrial();
        void WriteTrial(LicensingTrial state);
        LicensingClockState ReadClock();
        void WriteClock(LicensingClockState state);
    }

    /// <summary>
    /// Runs the licensing engine over the files under the product folder, this machine's identity
    /// and the real clock. Every call builds a fresh engine, so a check always reads what is stored.
    /// </summary>
    internal static class LicensingService
    {
        internal const string PurchaseAddress = "https://purchase.example/iis-monitor-3";
        private const string DefaultServiceAddress = "https://licensing.example/iis-monitor-3/activate";

        internal static LicenseSnapshot CheckAccess() { return Run(engine => engine.CheckAccess()); }

        internal static Task<LicenseSnapshot> StartTrialAsync() { return Task.Run(() => Run(engine => engine.StartTrial())); }

        /// <summary>
        /// The network step runs off the UI thread; the window awaits the snapshot.
        /// </summary>
        internal static Task<LicenseSnapshot> ActivateAsync(string code) { return Task.Run(() => Run(engine => engine.Activate(code))); }

        /// <summary>
        /// A browser that cannot be started throws to the caller, which shows the address instead.
        /// </summary>
        internal static void OpenPurchasePage()
        {
            using (Process.Start(new ProcessStartInfo(PurchaseAddress) { UseShellExecute = true })) { }
        }

        private static LicenseSnapshot Run(Func<LicensingEngine, LicenseSnapshot> operation)
        {
            LicensingEngine engine;
            // Without a machine identity nothing can be verified, so access is denied instead of
            // start-up failing.
            try
            {
                engine = new LicensingEngine(new LicensingFileStore(ProductPaths.Root), new LicensingHttpTransport(ServiceAddress()),
                    LicensingIdentity.GetProductMachineId(), () => DateTime.UtcNow);
            }
            catch (Exception ex) { return LicenseSnapshot.Denied(LicenseStatus.Blocked, ex.Message); }
            return operation(engine);
        }

        /// <summary>
        /// The address comes from the LicensingServiceAddress setting of the exe's config file.
        /// </summary>
        private static string ServiceAddress()
        {
            string configured = ConfigurationManager.AppSettings["LicensingServiceAddress"];
            return string.IsNullOrWhiteSpace(configured) ? DefaultServiceAddress : configured.Trim();
        }
    }

    /// <summary>
    /// Keeps each licensing record as its own JSON file. A missing file reads as null; a damaged
    /// one throws, which the engine turns into a blocked snapshot.
    /// </summary>
    internal sealed class LicensingFileStore : ILicensingStore
    {
        private readonly string directory;

        internal LicensingFileStore(string directory) { this.directory = directory; }

        public LicensingRegistration ReadRegistration() { return Read<LicensingRegistration>("registration.json"); }
        public void WriteRegistration(LicensingRegistration state) { Write("registration.json", state); }
        public LicensingTrial ReadTrial() { return Read<LicensingTrial>("trial.json"); }
        public void WriteTrial(LicensingTrial state) { Write("trial.json", state); }
        public LicensingClockState ReadClock() { return Read<LicensingClockState>("clock.json"); }
        public void WriteClock(LicensingClockState state) { Write("clock.json", state); }

        private T Read<T>(string name) where T : class
        {
            string path = Path.Combine(directory, name);
            ProductPaths.AssertRegularFile(path);
            if (!File.Exists(path)) return null;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>
        /// The record is written whole to a temporary file, then takes the old file's place, so a
        /// record is never left half written.
        /// </summary>
        private void Write<T>(string name, T state)
        {
            ProductPaths.AssertNotReparse(directory);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            string temp = path + ".new";
            ProductPaths.AssertRegularFile(path);
            ProductPaths.AssertRegularFile(temp);
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, state);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }

    /// <summary>
    /// Posts the activation request as JSON and reads the service's decision. A failure to connect
    /// or an error status throws, which the engine reports as ConnectionRequired.
    /// </summary>
    internal sealed class LicensingHttpTransport : ILicensingTransport
    {
        private readonly string address;

        internal LicensingHttpTransport(string address) { this.address = address; }

        public LicensingServerResult Activate(string code, string machineId, string installId)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object>
            {
                { "Product", LicensingEngine.Product }, { "ProductVersion", LicensingEngine.ProductVersion },
                { "Code", code }, { "MachineId", machineId }, { "InstallId", installId }
            }));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 30000;
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                object approved, reason;
                return new LicensingServerResult
                {
                    Approved = values != null && values.TryGetValue("Approved", out approved) && approved is bool && (bool)approved,
                    Reason = values != null && values.TryGetValue("Reason", out reason) ? Convert.ToString(reason, CultureInfo.InvariantCulture) : null
                };
            }
        }
    }
}
