/*
 * Reports the install state of one named Windows optional feature by calling the DISM API
 * directly. FeatureState initializes the API, opens a session, fetches the feature's info
 * structure and reads its state, which StateName turns into a name. Each acquired resource is
 * released in reverse order in finally blocks. The whole sequence holds one static lock, so
 * concurrent callers run one after another and one call's shutdown cannot end another call's
 * session.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsPrivacy.Core
{
    // Reads an optional Windows component without PowerShell, Get-WindowsOptionalFeature,
    // DISM.exe or their remote-operation noise.
    public static class DismApi
    {
        /// <summary>
        /// Passed as the image path to DismOpenSession; the Windows directory and system drive stay
        /// null.
        /// </summary>
        const string OnlineImage = @"DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";
        const int DismLogErrors = 0;
        const int DismPackageNone = 0;
        const int S_FALSE = 1;
        const int DISMAPI_E_DISMAPI_ALREADY_INITIALIZED = unchecked((int)0x800F0907);
        const int DISMAPI_E_UNKNOWN_FEATURE = unchecked((int)0x800F080C);

        // SAFEARRAY*, full descriptor lists and the C# enum are not marshalled here.
        static readonly object Lock = new object();

        /// <summary>
        /// These entry points return HRESULTs: a negative value is a failure, and zero or a
        /// positive value such as S_FALSE counts as success below.
        /// </summary>
        [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
        static extern int DismInitialize(int logLevel, string logFilePath, string scratchDirectory);

        [DllImport("dismapi.dll")]
        static extern int DismShutdown();

        [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
        static extern int DismOpenSession(string imagePath, string windowsDirectory, string systemDrive, out uint session);

        [DllImport("dismapi.dll")]
        static extern int DismCloseSession(uint session);

        [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
        static extern int DismGetFeatureInfo(uint session, string featureName, string identifier,
            int packageIdentifier, out IntPtr featureInfo);

        [DllImport("dismapi.dll")]
        static extern int DismDelete(IntPtr dismStructure);

        /// <summary>
        /// Returns the state name, or null with error set. A DLL or entry point that cannot be
        /// loaded yields its exception message; a failed step yields the step name and its HRESULT
        /// as eight hex digits, for example "DismOpenSession 0x80070005".
        /// </summary>
        public static string FeatureState(string name, out string error)
        {
            error = null;
            lock (Lock)
            {
                int hr;
                try { hr = DismInitialize(DismLogErrors, null, null); }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    error = ex.Message;
                    return null;
                }

                // A second run in the same process would otherwise get a terminal hr without closing.
                if (hr < 0 && hr != DISMAPI_E_DISMAPI_ALREADY_INITIALIZED)
                {
                    error = "DismInitialize 0x" + hr.ToString("X8");
                    return null;
                }

                // DismShutdown runs in finally even when initialize only reported that the API was
                // already up, and even when opening the session fails.
                try
                {
                    uint session;
                    hr = DismOpenSession(OnlineImage, null, null, out session);
                    if (hr < 0)
                    {
                        error = "DismOpenSession 0x" + hr.ToString("X8");
                        return null;
                    }
                    try
                    {
                        IntPtr info;
                        hr = DismGetFeatureInfo(session, name, null, DismPackageNone, out info);
                        // An unknown component is reported as 0x800F080C, which reads as "NotPresent",
                        // exactly as Get-WindowsOptionalFeature said.
                        if (hr == DISMAPI_E_UNKNOWN_FEATURE) return "NotPresent";
                        if (hr < 0) { error = "DismGetFeatureInfo 0x" + hr.ToString("X8"); return null; }
                        try
                        {
                            // The state is the 32-bit value right after the first pointer-sized
                            // field of the returned structure, so its offset is 8 in a 64-bit
                            // process and 4 in a 32-bit one. DismDelete frees the structure
                            // afterwards.
                            return StateName(Marshal.ReadInt32(info, IntPtr.Size));
                        }
                        finally { DismDelete(info); }
                    }
                    finally { DismCloseSession(session); }
                }
                finally { DismShutdown(); }
            }
        }

        // The PowerShell cmdlet spelled the state the same way.
        public static string StateName(int state)
        {
            // Two pairs collapse into one name: 0 and 2 both give "Disabled", and 4 and 7 both
            // give "Enabled".
            switch (state)
            {
                case 0: return "Disabled";
                case 1: return "DisablePending";
                case 2: return "Disabled";
                case 3: return "DisabledWithPayloadRemoved";
                case 4: return "Enabled";
                case 5: return "EnablePending";
                case 6: return "Superseded";
                case 7: return "Enabled";
            }
            // Any other value keeps its number, so 9 becomes "Unknown9".
            return "Unknown" + state;
        }
    }
}
