using System.Security.Cryptography;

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
}
