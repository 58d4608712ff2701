/*
 * Decides whether the application may run on this machine, either through a registered license
 * record or a 48-hour trial whose elapsed time is tracked in a separate clock record. Each stored
 * record is tied to a machine id and carries an HMAC proof over its fields. LicensingEngine reads
 * and writes these records through a store, and CheckAccess is the central check that StartTrial
 * calls both before and after it creates records. Activation runs in two steps: RequestActivation
 * asks the remote service through the transport, then CompleteActivation verifies the approval and
 * saves a registration. LicensingIdentity builds the machine id by hashing the SMBIOS UUID, or the
 * registry MachineGuid when no usable UUID exists.
 */
using System;
using System.Globalization;
using System.Management;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CynoVan.IISMonitor
{
    /// <summary>
    /// Result of every engine call; callers gate startup on CanRun, and Status tells them which
    /// situation produced it.
    /// </summary>
    [DataContract]
    internal sealed class LicenseSnapshot
    {
        [DataMember] internal LicenseStatus Status { get; set; }
        [DataMember] internal Boolean CanRun { get; set; }
        [DataMember] internal DateTime? TrialExpiresUtc { get; set; }
        [DataMember] internal Int32 DaysRemaining { get; set; }
        [DataMember] internal String Message { get; set; }

        /// <summary>
        /// A registered or active-trial title needs CanRun as well as the status; any other
        /// combination falls through to the expired text.
        /// </summary>
        internal String TitleSuffix
        {
            get
            {
                if (Status == LicenseStatus.Registered && CanRun) return "Registered Licensed";
                // Active trials come from CalculateDaysRemaining with effective before expiry,
                // which yields 1 or 2, so the second branch covers the two-day case.
                if (Status == LicenseStatus.TrialActive && CanRun) return "Free Trial - " + (DaysRemaining == 1 ? "One day remaining" : "Two days remaining");
                return "Free Trial Expired";
            }
        }

        /// <summary>
        /// Leaves TrialExpiresUtc null and DaysRemaining at 0.
        /// </summary>
        internal static LicenseSnapshot Denied(LicenseStatus status, String message) { return new LicenseSnapshot { Status = status, Message = message, CanRun = false }; }
    }

    /// <summary>
    /// Saved registration; every field except Proof feeds RegistrationProof, so changing any of
    /// them invalidates the record.
    /// </summary>
    [DataContract]
    internal sealed class LicensingRegistration
    {
        [DataMember] internal Int32 Schema { get; set; }
        [DataMember] internal String Product { get; set; }
        [DataMember] internal String MachineId { get; set; }
        [DataMember] internal String InstallId { get; set; }
        [DataMember] internal String LicenseHash { get; set; }
        [DataMember] internal Int64 ActivatedUtcTicks { get; set; }
        [DataMember] internal String Proof { get; set; }
    }

    /// <summary>
    /// Saved trial start; its Proof covers Product, MachineId and StartedUtcTicks.
    /// </summary>
    [DataContract]
    internal sealed class LicensingTrial
    {
        [DataMember] internal Int32 Schema { get; set; }
        [DataMember] internal String Product { get; set; }
        [DataMember] internal String MachineId { get; set; }
        [DataMember] internal Int64 StartedUtcTicks { get; set; }
        [DataMember] internal String Proof { get; set; }
    }

    /// <summary>
    /// Companion to the trial record: LastObservedUtcTicks is a high-water mark of observed time,
    /// and once Expired is set CheckAccess never clears it.
    /// </summary>
    [DataContract]
    internal sealed class LicensingClockState
    {
        [DataMember] internal Int32 Schema { get; set; }
        [DataMember] internal String MachineId { get; set; }
        [DataMember] internal Int64 TrialStartedUtcTicks { get; set; }
        [DataMember] internal Int64 LastObservedUtcTicks { get; set; }
        [DataMember] internal Boolean Expired { get; set; }
        [DataMember] internal String Proof { get; set; }
    }

    /// <summary>
    /// Reply from the activation service; Reason is mapped to user text by FriendlyReason.
    /// </summary>
    internal sealed class LicensingServerResult
    {
        internal Boolean Approved;
        internal String Reason;
    }

    /// <summary>
    /// Carries an approval from RequestActivation to CompleteActivation; Failure is set only on
    /// denial, and the other fields only on approval.
    /// </summary>
    internal sealed class LicensingActivationAttempt
    {
        internal Boolean Approved;
        internal String MachineId;
        internal String InstallId;
        internal String LicenseHash;
        internal LicenseSnapshot Failure;
        internal static LicensingActivationAttempt Denied(LicenseSnapshot failure) { return new LicensingActivationAttempt { Failure = failure }; }
    }

    internal sealed class LicensingEngine
    {
        internal const String Product = "NORVEREX-IISMONITOR3-V1";
        internal const String ProductVersion = "NORVEREX-IISMONITOR3-3.0.20-20261008";
        /// <summary>
        /// Trial window; because it is 48 hours, CalculateDaysRemaining caps the displayed count at
        /// 2.
        /// </summary>
        internal static readonly TimeSpan TrialLength = TimeSpan.FromHours(48);
        /// <summary>
        /// If the clock reads more than this below the last observed time, the trial is treated as
        /// expired.
        /// </summary>
        private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);
        private static readonly Regex CodePattern = new Regex("^[0-9]{10}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase only, which matches what ToHex produces.
        /// </summary>
        private static readonly Regex HashPattern = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
        private readonly ILicensingStore store;
        private readonly ILicensingTransport transport;
        /// <summary>
        /// Time source supplied by the caller; every use converts its value to UTC.
        /// </summary>
        private readonly Func<DateTime> utcNow;
        /// <summary>
        /// Compared against the MachineId of every stored record and every activation attempt.
        /// </summary>
        private readonly String machineId;

        internal LicensingEngine(ILicensingStore store, ILicensingTransport transport, String machineId, Func<DateTime> utcNow)
        {
            this.store = store; this.transport = transport; this.machineId = machineId; this.utcNow = utcNow;
        }

        /// <summary>
        /// Null or anything but exactly ten ASCII digits fails; for example "0123456789" passes and
        /// "12345" does not.
        /// </summary>
        internal static Boolean IsValidCode(String code) { return code != null && CodePattern.IsMatch(code) && code.Length == 10; }

        /// <summary>
        /// Registration is checked first and takes priority over any trial; a registration that
        /// fails verification blocks access without falling back to the trial.
        /// </summary>
        internal LicenseSnapshot CheckAccess()
        {
            try
            {
                LicensingRegistration registration = store.ReadRegistration();
                if (registration != null)
                    return ValidRegistration(registration) ? Registered("Registered Licensed") : InvalidRecord("The saved registration could not be verified. Enter your license key to activate this computer again.");
                LicensingTrial trial = store.ReadTrial();
                if (trial == null)
                {
                    // A clock record with no trial record is treated as tampered or partial state
                    // and gives Blocked, not NotStarted.
                    if (store.ReadClock() != null) return InvalidRecord("The saved trial is incomplete. Enter your license key to register.");
                    return LicenseSnapshot.Denied(LicenseStatus.NotStarted, "Choose Start two-day free trial or enter your 10-digit license key.");
                }
                if (!ValidTrial(trial)) return InvalidRecord("The saved trial could not be verified. Enter your license key to register.");
                DateTime started = new DateTime(trial.StartedUtcTicks, DateTimeKind.Utc), expiry = started.Add(TrialLength), now = utcNow().ToUniversalTime();
                LicensingClockState clock = store.ReadClock();
                if (clock == null || !ValidClock(clock, trial)) return InvalidRecord("The saved trial clock could not be verified. Enter your license key to register.");
                if (clock.Expired) return Expired(expiry);
                DateTime previous = new DateTime(clock.LastObservedUtcTicks, DateTimeKind.Utc);
                // Example: last observed 10:00, now 09:54, which is 6 minutes back and expires the
                // trial; at 09:57 the trial stays active and effective remains 10:00.
                if (now < previous - RollbackTolerance) clock.Expired = true;
                // Effective time never moves backwards, so setting the clock back cannot extend
                // the trial.
                DateTime effective = now > previous ? now : previous;
                if (effective >= expiry) clock.Expired = true;
                // The proof is recomputed after Expired and the ticks change, and the clock is
                // saved on every check, so the expired flag persists.
                clock.LastObservedUtcTicks = effective.Ticks; clock.Proof = ClockProof(clock); store.WriteClock(clock);
                if (clock.Expired) return Expired(expiry);
                return new LicenseSnapshot { Status = LicenseStatus.TrialActive, CanRun = true, TrialExpiresUtc = expiry, DaysRemaining = CalculateDaysRemaining(expiry, effective), Message = "Your two-day free trial is active." };
            }
            catch (Exception ex) { if (IsFatal(ex)) throw; return InvalidRecord("Windows could not verify the saved license or trial. Enter your license key to register, or contact support@licensing.example."); }
        }

        /// <summary>
        /// Creates records only when CheckAccess reports NotStarted; an existing trial, a
        /// registration or a blocked state is returned unchanged.
        /// </summary>
        internal LicenseSnapshot StartTrial()
        {
            try
            {
                LicenseSnapshot access = CheckAccess(); if (access.Status != LicenseStatus.NotStarted) return access;
                LicensingTrial candidate = store.ReadTrial();
                if (candidate == null)
                {
                    LicensingTrial trial = new LicensingTrial { Schema=1, Product=Product, MachineId=machineId, StartedUtcTicks=utcNow().ToUniversalTime().Ticks }; trial.Proof=TrialProof(trial);
                    LicensingClockState clock = new LicensingClockState { Schema=1, MachineId=machineId, TrialStartedUtcTicks=trial.StartedUtcTicks, LastObservedUtcTicks=trial.StartedUtcTicks }; clock.Proof=ClockProof(clock);
                    // The clock is written before the trial. If the trial write then fails, the
                    // lone clock record makes later checks return Blocked instead of allowing a
                    // fresh trial.
                    store.WriteClock(clock); store.WriteTrial(trial);
                }
                // Rechecks the records just written, so the caller receives the verified
                // TrialActive snapshot.
                return CheckAccess();
            }
            catch (Exception ex) { if (IsFatal(ex)) throw; return InvalidRecord("Windows could not save the trial. The application has not started a new trial. Please try again or enter your license key."); }
        }

        /// <summary>
        /// Returns the denial from the request step if there is one; otherwise it saves the
        /// registration.
        /// </summary>
        internal LicenseSnapshot Activate(String code) { LicensingActivationAttempt attempt = RequestActivation(code); return attempt.Failure ?? CompleteActivation(attempt); }

        /// <summary>
        /// Makes no store writes; a fresh install id is generated for each request and sent with
        /// the code and machine id.
        /// </summary>
        internal LicensingActivationAttempt RequestActivation(String code)
        {
            if (!IsValidCode(code)) return LicensingActivationAttempt.Denied(InvalidRecord("Enter exactly 10 digits from your license key."));
            String installId = Guid.NewGuid().ToString("D");
            LicensingServerResult result;
            try { result = transport.Activate(code, machineId, installId); }
            catch (Exception ex) { if (IsFatal(ex)) throw; return LicensingActivationAttempt.Denied(LicenseSnapshot.Denied(LicenseStatus.ConnectionRequired, "The activation service could not be reached. Check your internet connection and try again.")); }
            if (result == null || !result.Approved) return LicensingActivationAttempt.Denied(InvalidRecord(FriendlyReason(result == null ? null : result.Reason)));
            // Only a SHA-256 of the product label and code is carried forward; the raw code is not
            // kept in the attempt.
            return new LicensingActivationAttempt { MachineId = machineId, InstallId = installId, LicenseHash = Hash("NORVEREX-IISMONITOR3-V1|" + code), Approved = true };
        }

        internal LicenseSnapshot CompleteActivation(LicensingActivationAttempt attempt)
        {
            Guid install;
            // Every attempt field is rechecked here, since CompleteActivation also accepts
            // attempts directly and not only through Activate.
            if (attempt == null || !attempt.Approved || attempt.Failure != null || attempt.MachineId != machineId || !Guid.TryParse(attempt.InstallId, out install) || attempt.LicenseHash == null || attempt.LicenseHash.Length != 64 || !HashPattern.IsMatch(attempt.LicenseHash))
                return InvalidRecord("The activation approval could not be verified. Please activate again.");
            try
            {
                LicensingRegistration registration = new LicensingRegistration { Schema=1, Product=Product, MachineId=machineId, InstallId=attempt.InstallId, LicenseHash=attempt.LicenseHash, ActivatedUtcTicks=utcNow().ToUniversalTime().Ticks }; registration.Proof=RegistrationProof(registration);
                // Once this write succeeds, CheckAccess finds the registration first and ignores
                // any trial records.
                store.WriteRegistration(registration); return Registered("License activated successfully. This computer now has a registered lifetime license.");
            }
            catch (Exception ex) { if (IsFatal(ex)) throw; return InvalidRecord("The server approved your license, but Windows could not save the registration. Please activate again on this computer."); }
        }

        /// <summary>
        /// Example: 47 hours left is 1.96 days, which ceils to 2; 20 hours is 0.83, giving 1; zero
        /// or a negative span gives 0.
        /// </summary>
        internal static Int32 CalculateDaysRemaining(DateTime expiry, DateTime now)
        {
            Double remaining = (expiry.ToUniversalTime() - now.ToUniversalTime()).TotalDays;
            return remaining <= 0 ? 0 : Math.Min(2, Math.Max(1, checked((Int32)Math.Ceiling(remaining))));
        }

        /// <summary>
        /// Cheap field checks run first, and the proof is compared last.
        /// </summary>
        private Boolean ValidRegistration(LicensingRegistration s) { Guid id; return s.Schema == 1 && s.Product == Product && s.MachineId == machineId && Guid.TryParse(s.InstallId, out id) && s.LicenseHash != null && HashPattern.IsMatch(s.LicenseHash) && s.LicenseHash.Length == 64 && ValidTicks(s.ActivatedUtcTicks) && FixedEquals(s.Proof, RegistrationProof(s)); }
        /// <summary>
        /// The upper bound on StartedUtcTicks keeps started plus TrialLength from overflowing
        /// DateTime in CheckAccess.
        /// </summary>
        private Boolean ValidTrial(LicensingTrial s) { return s.Schema == 1 && s.Product == Product && s.MachineId == machineId && ValidTicks(s.StartedUtcTicks) && s.StartedUtcTicks <= DateTime.MaxValue.Ticks - TrialLength.Ticks && FixedEquals(s.Proof, TrialProof(s)); }
        /// <summary>
        /// The clock must belong to this exact trial start and may not report a time before it.
        /// </summary>
        private Boolean ValidClock(LicensingClockState s, LicensingTrial trial) { return s.Schema == 1 && s.MachineId == machineId && s.TrialStartedUtcTicks == trial.StartedUtcTicks && ValidTicks(s.LastObservedUtcTicks) && s.LastObservedUtcTicks >= trial.StartedUtcTicks && FixedEquals(s.Proof, ClockProof(s)); }
        private static Boolean ValidTicks(Int64 ticks) { return ticks > 0 && ticks <= DateTime.MaxValue.Ticks; }
        /// <summary>
        /// Each record kind's proof starts with its own label, so a proof from one kind does not
        /// verify fields of another.
        /// </summary>
        private static String RegistrationProof(LicensingRegistration s) { return Proof("REGISTERED", s.Product, s.MachineId, s.InstallId, s.LicenseHash, Number(s.ActivatedUtcTicks)); }
        private static String TrialProof(LicensingTrial s) { return Proof("TRIAL48", s.Product, s.MachineId, Number(s.StartedUtcTicks)); }
        private static String ClockProof(LicensingClockState s) { return Proof("CLOCK48", s.MachineId, Number(s.TrialStartedUtcTicks), Number(s.LastObservedUtcTicks), s.Expired ? "1" : "0"); }
        /// <summary>
        /// Invariant formatting keeps proofs identical across user locales.
        /// </summary>
        private static String Number(Int64 n) { return n.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// HMAC-SHA256 over the parts joined with "|", returned as 64 lowercase hex characters.
        /// </summary>
        private static String Proof(params String[] parts) { using (HMACSHA256 h=new HMACSHA256(Encoding.UTF8.GetBytes("LOCAL_STATE_HMAC_KEY_PLACEHOLDER"))) return LicensingIdentity.ToHex(h.ComputeHash(Encoding.UTF8.GetBytes(String.Join("|", parts)))); }
        private static String Hash(String value) { using (SHA256 sha=SHA256.Create()) return LicensingIdentity.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value))); }
        /// <summary>
        /// Visits every character whatever the first mismatch is, so timing does not reveal where
        /// strings differ; null or a length mismatch returns false.
        /// </summary>
        private static Boolean FixedEquals(String a, String b) { if (a == null || b == null || a.Length != b.Length) return false; Int32 difference=0; for (Int32 i=0;i<a.Length;i=checked(i+1)) difference |= a[i]^b[i]; return difference==0; }
        /// <summary>
        /// Only these are rethrown by the engine's catch blocks; every other exception is turned
        /// into a denial snapshot.
        /// </summary>
        private static Boolean IsFatal(Exception ex) { return ex is OutOfMemoryException || ex is StackOverflowException || ex is System.Threading.ThreadAbortException; }
        private static LicenseSnapshot Registered(String message) { return new LicenseSnapshot { Status=LicenseStatus.Registered, CanRun=true, Message=message }; }
        private static LicenseSnapshot Expired(DateTime expiry) { return new LicenseSnapshot { Status=LicenseStatus.TrialExpired, CanRun=false, TrialExpiresUtc=expiry, Message="Your two-day free trial has ended. Enter your license key to continue." }; }
        /// <summary>
        /// Every verification or input failure shares the Blocked status; only the message differs.
        /// </summary>
        private static LicenseSnapshot InvalidRecord(String message) { return LicenseSnapshot.Denied(LicenseStatus.Blocked, message); }
        /// <summary>
        /// Matches trimmed, upper-cased reasons, so "rate_limited " maps like "RATE_LIMITED"; null
        /// or unknown reasons get the generic text.
        /// </summary>
        private static String FriendlyReason(String reason) { switch ((reason ?? String.Empty).Trim().ToUpperInvariant()) { case "ALREADY_BOUND": return "This license key is already registered to another computer."; case "INVALID_OR_REVOKED": return "This license key is invalid, inactive, or has been deactivated."; case "RATE_LIMITED": return "Too many activation requests were received. Wait one minute and try again."; case "SERVICE_UNAVAILABLE": return "The licensing service is temporarily unavailable. Please try again later."; case "HTTPS_REQUIRED": return "The licensing service refused an insecure connection."; case "MALFORMED_REQUEST": return "The licensing service could not verify this computer's request."; } return "The licensing service did not approve this license key. Check the key and try again."; }
    }

    /// <summary>
    /// Derives the machine id that the engine stores in records and sends to the activation
    /// service.
    /// </summary>
    internal static class LicensingIdentity
    {
        /// <summary>
        /// Takes the first WMI UUID that GetSmbiosSeed accepts and swallows query errors; the
        /// registry is read only when no UUID qualifies.
        /// </summary>
        public static String GetProductMachineId()
        {
            String uuid = null;
            try { using (ManagementObjectSearcher searcher=new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct")) using (ManagementObjectCollection results=searcher.Get()) foreach (ManagementObject result in results) { String candidate=Convert.ToString(result["UUID"],CultureInfo.InvariantCulture).Trim(); if (GetSmbiosSeed(candidate) != null) { uuid=candidate; break; } } }
            catch { }
            String machineGuid=null;
            // A missing key yields an empty string, which CreateLegacyMachineId then rejects.
            if (GetSmbiosSeed(uuid) == null) { try { using (RegistryKey key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) machineGuid=key == null ? String.Empty : Convert.ToString(key.GetValue("MachineGuid"),CultureInfo.InvariantCulture).Trim(); } catch { } }
            return CreateLegacyMachineId(uuid, machineGuid);
        }

        /// <summary>
        /// The SMBIOS seed wins over MachineGuid; it throws when neither yields a seed.
        /// </summary>
        internal static String CreateLegacyMachineId(String uuid, String machineGuid)
        {
            // The source prefix keeps an equal UUID and MachineGuid value from producing the same
            // seed.
            String seed=GetSmbiosSeed(uuid); if (seed == null && !String.IsNullOrWhiteSpace(machineGuid)) seed="MACHINEGUID|"+machineGuid.Trim().ToUpperInvariant();
            if (String.IsNullOrWhiteSpace(seed)) throw new InvalidOperationException("A stable Windows machine identifier could not be read.");
            return HashLegacySeed(seed);
        }
        /// <summary>
        /// Blank, all-zero and all-F UUIDs count as no identifier; accepted values are upper-cased
        /// so case differences give the same seed.
        /// </summary>
        private static String GetSmbiosSeed(String uuid) { uuid=(uuid ?? String.Empty).Trim(); if (String.IsNullOrWhiteSpace(uuid) || Regex.IsMatch(uuid,"^0{8}-0{4}-0{4}-0{4}-0{12}$",RegexOptions.IgnoreCase) || Regex.IsMatch(uuid,"^F{8}-F{4}-F{4}-F{4}-F{12}$",RegexOptions.IgnoreCase)) return null; return "SMBIOS|"+uuid.ToUpperInvariant(); }
        /// <summary>
        /// Always returns 64 lowercase hex characters; a blank seed throws.
        /// </summary>
        internal static String HashLegacySeed(String seed) { if (String.IsNullOrWhiteSpace(seed)) throw new ArgumentException("A machine seed is required."); using (SHA256 sha=SHA256.Create()) return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(seed))); }
        /// <summary>
        /// Two lowercase hex digits per byte, so a SHA-256 result becomes 64 characters.
        /// </summary>
        internal static String ToHex(Byte[] value) { StringBuilder result=new StringBuilder(value.Length*2); foreach (Byte b in value) result.Append(b.ToString("x2",CultureInfo.InvariantCulture)); return result.ToString(); }
    }
}
