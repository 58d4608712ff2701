/*
 * Wraps a license check so callers can poll it repeatedly; once a poll yields a snapshot that
 * cannot run, later polls return that same snapshot without checking again. A check that throws,
 * or that returns null, becomes a blocked denial.
 */
using System;
using System.Threading;

namespace CynoVan.IISMonitor
{
    internal sealed class LicenseSession
    {
        private readonly Func<LicenseSnapshot> check;

        internal bool AccessWasRevoked { get; private set; }

        internal LicenseSnapshot LastSnapshot { get; private set; }

        /// <summary>
        /// Uses LicensingService.CheckAccess as the check.
        /// </summary>
        internal LicenseSession()
            : this(LicensingService.CheckAccess)
        {
        }

        internal LicenseSession(Func<LicenseSnapshot> checkAccess)
        {
            if (checkAccess == null)
            {
                throw new ArgumentNullException("checkAccess");
            }
            check = checkAccess;
        }

        internal LicenseSnapshot Poll()
        {
            // Revocation is sticky: no further checks run once CanRun was false.
            if (AccessWasRevoked)
            {
                return LastSnapshot;
            }

            try
            {
                LastSnapshot = check();
            }
            catch (Exception ex)
            {
                // These are rethrown rather than turned into a denial.
                if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
                {
                    throw;
                }
                LastSnapshot = null;
            }

            if (LastSnapshot == null)
            {
                LastSnapshot = LicenseSnapshot.Denied(
                    LicenseStatus.Blocked,
                    "The saved license or trial could not be verified. Please activate this computer again."
                );
            }

            // Recomputed after each fresh check, so while access is granted every poll runs the
            // check again.
            AccessWasRevoked = !LastSnapshot.CanRun;
            return LastSnapshot;
        }

        /// <summary>
        /// One-shot check that throws with the snapshot's message when access is denied.
        /// </summary>
        internal static void DemandAccess()
        {
            LicenseSnapshot licenseSnapshot = LicensingService.CheckAccess();
            if (!licenseSnapshot.CanRun)
            {
                throw new InvalidOperationException(licenseSnapshot.Message);
            }
        }
    }
}
