/*
 * Fixes the machine-wide folders used by the program and guards every file access against
 * redirected (reparse-point) entries. EnsureRoot creates the root folder under the common
 * application data folder, gives it a protected access list, and clears its hidden and system
 * flags. EnsureControlHelper calls EnsureRoot under ControlLock, then writes an embedded script
 * into a Control subfolder only when its SHA-256 digest differs from the file on disk.
 * MigrateLegacyConfiguration copies an older config file in once, and RunSelfTest checks the shape
 * of the two path constants. RootPermissionsApplied is static, so the access list is set once per
 * process unless the root folder has to be created again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CynoVan.IISMonitor
{
    internal static class ProductPaths
    {
        /// <summary>
        /// Resolves to the machine-wide common application data folder plus IISMonitor3.
        /// </summary>
        internal static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IISMonitor3");
        internal static readonly string EngineRoot = Path.Combine(Root, "Engine");

        private static readonly object ControlLock = new object();
        /// <summary>
        /// Set after the first attempt to apply the access list, even when the platform refuses it.
        /// </summary>
        private static bool RootPermissionsApplied;

        /// <summary>
        /// Checks only entries that exist: the not-found exceptions are swallowed, so a missing
        /// path passes, while other I/O or access errors propagate.
        /// </summary>
        internal static void AssertNotReparse(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("IIS Monitor refused a redirected file or folder: " + path);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// A missing path passes both checks, so callers still test File.Exists afterwards.
        /// </summary>
        internal static void AssertRegularFile(string path)
        {
            AssertNotReparse(path);
            if (Directory.Exists(path))
                throw new IOException("Expected a file, but found a directory: " + path);
        }

        internal static void MakeVisible(DirectoryInfo directory)
        {
            AssertNotReparse(directory.FullName);
            FileAttributes current = directory.Attributes;
            // Clears only the Hidden and System bits; for example Directory|Hidden becomes
            // Directory, and the attributes are written back only when something changed.
            FileAttributes visible = current &
                ~(FileAttributes.Hidden | FileAttributes.System);
            if (visible != current) directory.Attributes = visible;
        }

        internal static void EnsureRoot()
        {
            string parent = Path.GetDirectoryName(Root);
            AssertNotReparse(parent);
            if (!Directory.Exists(parent))
                throw new DirectoryNotFoundException("The Windows ProgramData folder is unavailable.");
            // Root is checked before and after CreateDirectory, so a redirected folder found at
            // either point stops the setup.
            AssertNotReparse(Root);
            bool rootWasAbsent = !Directory.Exists(Root);
            Directory.CreateDirectory(Root);
            AssertNotReparse(Root);
            if (!RootPermissionsApplied || rootWasAbsent)
            {
                DirectorySecurity security = new DirectorySecurity();
                // Protects the folder from inherited rules and discards them, so only the three
                // rules added below apply.
                security.SetAccessRuleProtection(true, false);
                // Container and object inheritance carry each rule down to every subfolder and
                // file.
                InheritanceFlags full = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl, full, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl, full, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ReadAndExecute, full, PropagationFlags.None, AccessControlType.Allow));
                // Mono has no Windows access lists; there the folder keeps the rights it was created with.
                try { Directory.SetAccessControl(Root, security); }
                catch (PlatformNotSupportedException) { }
                RootPermissionsApplied = true;
            }
            MakeVisible(new DirectoryInfo(Root));
        }

        internal static void MigrateLegacyConfiguration()
        {
            string destination = Path.Combine(Root, "config.txt");
            AssertRegularFile(destination);
            // An existing config is never overwritten, so migration runs at most once per
            // destination.
            if (File.Exists(destination)) return;
            string programData = Path.GetDirectoryName(Root);
            string company = Path.Combine(programData, "AI Creations Now");
            string product = Path.Combine(company, "IIS Monitor");
            string source = Path.Combine(product, "config.txt");
            AssertNotReparse(company);
            AssertNotReparse(product);
            AssertRegularFile(source);
            // Overwrite is false, so File.Copy throws if the destination exists at the moment of
            // copying.
            if (File.Exists(source)) File.Copy(source, destination, false);
        }

        internal static string EnsureControlHelper()
        {
            // Serializes root setup and script replacement, so two threads in this process do not
            // write the temp file at once.
            lock (ControlLock)
            {
                EnsureRoot();
                string directory = Path.Combine(Root, "Control");
                AssertNotReparse(directory);
                Directory.CreateDirectory(directory);
                MakeVisible(new DirectoryInfo(directory));
                string script = Path.Combine(directory, "IISMonitor.Control.ps1");
                string temp = script + ".new";
                AssertRegularFile(script);
                // The temp name is guarded too, because it is written and then moved over the
                // script.
                AssertRegularFile(temp);
                byte[] desired;
                using (var resource = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ZENRITRO.IISMonitor.Control.ps1"))
                {
                    if (resource == null)
                        throw new InvalidOperationException("The signed control helper is missing from the portable executable.");
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        resource.CopyTo(buffer); desired = buffer.ToArray();
                    }
                }
            if (System.IO.File.Exists(script))
            {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Comparing the Base64 of the two digests is the same as comparing the
                    // digests; a match returns without touching the file.
                    if (Convert.ToBase64String(sha.ComputeHash(desired)) ==
                        Convert.ToBase64String(sha.ComputeHash(System.IO.File.ReadAllBytes(script))))
                        return script;
                }
            }
                File.WriteAllBytes(temp, desired);
                // The new content is written in full before it replaces the script; File.Replace
                // is used when a script exists, with no backup file, and File.Move when none does.
                if (File.Exists(script)) File.Replace(temp, script, null);
                else File.Move(temp, script);
                return script;
            }
        }

        internal static string RunSelfTest()
        {
            // For example, Root ending in IISMonitor3 and EngineRoot equal to Root plus Engine
            // pass; anything else throws.
            if (Path.GetFileName(Root) != "IISMonitor3" ||
                Path.GetDirectoryName(EngineRoot) != Root ||
                Path.GetFileName(EngineRoot) != "Engine")
                throw new InvalidOperationException("The isolated product/engine path contract changed.");
            return "PASS:ISOLATED_VISIBLE_PRODUCT_PATHS";
        }
    }
}
