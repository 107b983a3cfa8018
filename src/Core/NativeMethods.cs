using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// The Windows calls the program makes directly: console, languages, accounts, token, files
    /// judged and renamed by handle, services and the window frame.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Passed to GetStdHandle and AttachConsole; the values are fixed by the Win32 API.
        /// </summary>
        public const int STD_OUTPUT_HANDLE = -11;
        public const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// DELETE is the right that lets a handle rename or delete its object; READ_CONTROL is what
        /// GetSecurityInfo needs to read owner, group and DACL through a handle.
        /// </summary>
        const uint READ_CONTROL = 0x20000, DELETE = 0x10000, SYNCHRONIZE = 0x100000, FILE_READ_ATTRIBUTES = 0x80, FILE_LIST_DIRECTORY = 1;
        const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, FILE_SHARE_DELETE = 4, OPEN_EXISTING = 3;
        /// <summary>
        /// BACKUP_SEMANTICS is required for CreateFileW to return a handle to a folder at all;
        /// OPEN_REPARSE_POINT makes a link or junction open as itself rather than as its target.
        /// </summary>
        const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        const int SE_FILE_OBJECT = 1;
        const int OWNER_SECURITY_INFORMATION = 1, GROUP_SECURITY_INFORMATION = 2, DACL_SECURITY_INFORMATION = 4;
        const int FileRenameInfo = 3, FileDispositionInfo = 4, FileIdInfo = 18;
        const int ERROR_NOT_ALL_ASSIGNED = 1300;

        /// <summary>
        /// Filled by marshalling, so field order and types must stay exactly as the Win32 struct
        /// has them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime, LastAccessTime, LastWriteTime;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
        }

        /// <summary>
        /// Marshal.SizeOf must give 24 bytes (8 of serial, 16 of id) to match FILE_ID_INFO; the
        /// fixed-size array is what makes it so.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FILE_ID_INFO
        {
            public ulong VolumeSerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] FileId;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_ATTRIBUTES
        {
            public int Length;
            public IntPtr SecurityDescriptor;
            public int InheritHandle;
        }

        // LUID_AND_ATTRIBUTES holds two DWORDs for the LUID: packed to 4, not aligned to 8.
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TOKEN_PRIVILEGES
        {
            /// <summary>
            /// With Pack = 4 the struct is 16 bytes and Luid sits at offset 4, matching a count
            /// followed by exactly one privilege entry.
            /// </summary>
            public int Count;
            public long Luid;
            public int Attributes;
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AttachConsole(int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetUserPreferredUILanguages(uint flags, out uint count, [Out] char[] buffer, ref uint size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int infoClass, out FILE_ID_INFO info, int size);

        /// <summary>
        /// This overload takes a block the caller builds, such as FILE_RENAME_INFO.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle h, int infoClass, IntPtr info, int size);

        /// <summary>
        /// This overload passes FILE_DISPOSITION_INFO, which is a single BOOLEAN.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle h, int infoClass, ref byte info, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder path, int size, int flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateDirectoryW(string path, ref SECURITY_ATTRIBUTES security);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool MoveFileExW(string from, string to, int flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr memory);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupAccountSidW(string system, byte[] sid, StringBuilder name, ref int nameSize,
            StringBuilder domain, ref int domainSize, out int use);

        /// <summary>
        /// Returns the error code itself instead of setting the last error, hence no SetLastError
        /// here or on GetSecurityInfo.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int GetNamedSecurityInfoW(string name, int type, int info, out IntPtr owner,
            IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr descriptor);

        [DllImport("advapi32.dll")]
        static extern int GetSecurityInfo(SafeFileHandle h, int type, int info, IntPtr owner,
            IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr descriptor);

        [DllImport("advapi32.dll")]
        static extern int GetSecurityDescriptorLength(IntPtr descriptor);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetTokenInformation(SafeAccessTokenHandle token, int infoClass, IntPtr info, int size);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupPrivilegeValueW(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll,
            ref TOKEN_PRIVILEGES state, int size, IntPtr previous, IntPtr returned);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenSCManagerW(string machine, string database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ChangeServiceConfigW(IntPtr service, uint type, uint start, uint errorControl,
            string binary, string group, IntPtr tag, string dependencies, string account, string password, string display);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ChangeServiceConfig2W(IntPtr service, int level, ref int info);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll")]
        internal static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>The user's preferred UI languages in order; none when Windows cannot say.</summary>
        public static IEnumerable<string> PreferredUiLanguages()
        {
            const uint MUI_LANGUAGE_NAME = 0x8;
            try
            {
                // The first call, with no buffer, only reports the size in characters, both NULs
                // included; a size of 0 means there is no list to fetch.
                uint count, size = 0;
                if (!GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out count, null, ref size) || size == 0)
                    return new string[0];
                var buffer = new char[size];
                if (!GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out count, buffer, ref size))
                    return new string[0];
                // A list of names each ended by a NUL, the list by a second one.
                return new string(buffer).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Where kernel32 lacks the export, the list is empty.
                return new string[0];
            }
        }

        /// <summary>1 for a user account, 0 for another kind of account that resolves, -1 for a
        /// deleted or unknown account or a SID that does not map.</summary>
        public static int SidKind(SecurityIdentifier sid)
        {
            const int SidTypeUser = 1, SidTypeDeletedAccount = 6, SidTypeInvalid = 7, SidTypeUnknown = 8;
            // LookupAccountSidW takes the SID as raw bytes.
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            // The names are looked up only for the use type and are not returned; a buffer too
            // small makes the call fail, which yields -1.
            int nameSize = 512, domainSize = 512, use;
            if (!LookupAccountSidW(null, bytes, new StringBuilder(nameSize), ref nameSize,
                new StringBuilder(domainSize), ref domainSize, out use))
                return -1;
            if (use == SidTypeUser) return 1;
            // Any other type that resolves, such as a group, alias or computer, counts as 0.
            return use == SidTypeDeletedAccount || use == SidTypeInvalid || use == SidTypeUnknown ? -1 : 0;
        }

        /// <summary>The owner that the objects this process creates from now on get.</summary>
        public static void SetDefaultOwner(SecurityIdentifier owner)
        {
            const uint TOKEN_ADJUST_DEFAULT = 0x80;
            const int TokenOwner = 4;
            SafeAccessTokenHandle token;
            // TOKEN_ADJUST_DEFAULT is the only right needed to set the token's default owner.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_DEFAULT, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            using (token)
            {
                // TOKEN_OWNER is one pointer to the SID; the SID follows it in the same block.
                var sid = new byte[owner.BinaryLength];
                owner.GetBinaryForm(sid, 0);
                // Example on 64-bit with a 28-byte SID: a 36-byte block, bytes 0 to 7 holding
                // block + 8, the SID at 8.
                var block = Marshal.AllocHGlobal(IntPtr.Size + sid.Length);
                try
                {
                    Marshal.Copy(sid, 0, block + IntPtr.Size, sid.Length);
                    Marshal.WriteIntPtr(block, block + IntPtr.Size);
                    // Windows accepts only a SID the token may assign as owner; any other makes
                    // this throw.
                    if (!SetTokenInformation(token, TokenOwner, block, IntPtr.Size + sid.Length))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally { Marshal.FreeHGlobal(block); }
            }
        }

        /// <summary>The owner of a file or folder, or null when it cannot be read.</summary>
        public static SecurityIdentifier OwnerOf(string path)
        {
            IntPtr owner, descriptor;
            // Nonzero is the error itself; no owner could be read.
            if (GetNamedSecurityInfoW(path, SE_FILE_OBJECT, OWNER_SECURITY_INFORMATION, out owner,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out descriptor) != 0)
                return null;
            // owner points into descriptor, so the SecurityIdentifier must be built before the
            // finally frees the descriptor.
            try { return owner == IntPtr.Zero ? null : new SecurityIdentifier(owner); }
            finally { LocalFree(descriptor); }
        }

        /// <summary>
        /// Always OPEN_EXISTING, so nothing is created. Returns null rather than an invalid handle,
        /// with the error read before Dispose can change the last error.
        /// </summary>
        static SafeFileHandle Open(string path, uint access, uint share, out int error)
        {
            var h = CreateFileW(path, access, share, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            error = h.IsInvalid ? Marshal.GetLastWin32Error() : 0;
            if (error == 0) return h;
            h.Dispose();
            return null;
        }

        /// <summary>
        /// Opens a folder or file (a reparse point itself, not its target) and holds it: without
        /// FILE_SHARE_DELETE nobody can rename or delete it while the handle lives (Windows records
        /// share modes only for handles with data or delete access, hence FILE_LIST_DIRECTORY).
        /// Null with the Win32 error otherwise (2/3 missing, 32/33 held by someone else).
        /// </summary>
        public static SafeFileHandle OpenHeld(string path, out int error)
        {
            return Open(path, FILE_LIST_DIRECTORY | READ_CONTROL | FILE_READ_ATTRIBUTES | SYNCHRONIZE, FILE_SHARE_READ | FILE_SHARE_WRITE, out error);
        }

        /// <summary>A handle that may rename or delete the object at the path.</summary>
        public static SafeFileHandle OpenForDelete(string path, out int error)
        {
            // It shares everything itself, yet it fails with 32 while an OpenHeld handle on the
            // same object lives, because that handle does not share delete.
            return Open(path, DELETE | FILE_READ_ATTRIBUTES | SYNCHRONIZE,
                FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, out error);
        }

        /// <summary>
        /// Attributes, an id that names the object across handles (volume and file id) and its
        /// creation time.
        /// </summary>
        public static bool GetInfo(SafeFileHandle h, out uint attributes, out string fileId, out DateTime creation)
        {
            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(h, out info))
            {
                attributes = 0; fileId = null; creation = DateTime.MinValue;
                return false;
            }
            attributes = info.FileAttributes;
            // Each half is cast to uint first: a low part of 0xFFFFFFFF read as int is -1, and
            // widened as signed it would set all 32 high bits.
            creation = DateTime.FromFileTimeUtc(((long)(uint)info.CreationTime.dwHighDateTime << 32) | (uint)info.CreationTime.dwLowDateTime);
            // The 128-bit id where the file system has one (ReFS needs it); the 64-bit index otherwise.
            FILE_ID_INFO id;
            // Ids are 16 hex digits, a colon, then 32 hex digits from this call or 16 from the
            // fallback, so ids made by the two branches never compare equal.
            if (GetFileInformationByHandleEx(h, FileIdInfo, out id, Marshal.SizeOf(typeof(FILE_ID_INFO))))
                fileId = id.VolumeSerialNumber.ToString("X16") + ":" + BitConverter.ToString(id.FileId).Replace("-", "");
            else
                fileId = info.VolumeSerialNumber.ToString("X16") + ":" + info.FileIndexHigh.ToString("X8") + info.FileIndexLow.ToString("X8");
            return true;
        }

        /// <summary>No id, or a zero file id, names nothing.</summary>
        public static bool IsUsableId(string fileId)
        {
            // Only the part after the colon needs a nonzero digit: "...:0000" is unusable. With no
            // colon IndexOf gives -1 and the whole string is checked.
            if (string.IsNullOrEmpty(fileId)) return false;
            int colon = fileId.IndexOf(':');
            return fileId.Substring(colon + 1).Trim('0').Length > 0;
        }

        /// <summary>The self-relative security descriptor (owner, group, DACL) of a held object.</summary>
        public static byte[] SecurityOf(SafeFileHandle h)
        {
            IntPtr descriptor;
            // Only owner, group and DACL: reading the SACL as well would need a privilege.
            int err = GetSecurityInfo(h, SE_FILE_OBJECT,
                OWNER_SECURITY_INFORMATION | GROUP_SECURITY_INFORMATION | DACL_SECURITY_INFORMATION,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out descriptor);
            if (err != 0) throw new Win32Exception(err);
            try
            {
                // Self-relative, so the reported length covers every part and one copy carries it
                // whole; the copy must happen before the finally frees it.
                var bytes = new byte[GetSecurityDescriptorLength(descriptor)];
                Marshal.Copy(descriptor, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { LocalFree(descriptor); }
        }

        /// <summary>Renames the held object; 0 or the Win32 error (183 when the name is taken).</summary>
        public static int RenameByHandle(SafeFileHandle h, string newPath)
        {
            // FILE_RENAME_INFO: flags, RootDirectory (pointer aligned), FileNameLength, FileName.
            var name = Encoding.Unicode.GetBytes(System.IO.Path.GetFullPath(newPath) + "\0");
            // On 64-bit: flags 0 to 3, padding, RootDirectory at 8, FileNameLength at 16, name at
            // 20 (2 * 8 + 4). On 32-bit the name starts at 12.
            int nameAt = 2 * IntPtr.Size + 4, size = nameAt + name.Length;
            var block = Marshal.AllocHGlobal(size);
            try
            {
                // A zeroed header means ReplaceIfExists is false and RootDirectory is null. An
                // existing target therefore gives 183, and the name must be a full path.
                for (int i = 0; i < nameAt; i++) Marshal.WriteByte(block, i, 0);
                // The length is in bytes without the closing NUL: "C:\a" takes 10 bytes with its
                // NUL and is given as 8.
                Marshal.WriteInt32(block, 2 * IntPtr.Size, name.Length - 2);
                Marshal.Copy(name, 0, block + nameAt, name.Length);
                return SetFileInformationByHandle(h, FileRenameInfo, block, size) ? 0 : Marshal.GetLastWin32Error();
            }
            finally { Marshal.FreeHGlobal(block); }
        }

        /// <summary>Renames by path without replacing; 0 or the Win32 error (183 when the name is taken).</summary>
        public static int Rename(string from, string to)
        {
            // Flags 0: no MOVEFILE_REPLACE_EXISTING and no copying across volumes.
            return MoveFileExW(from, to, 0) ? 0 : Marshal.GetLastWin32Error();
        }

        /// <summary>Creates a folder with exactly this security descriptor; false and the error
        /// (183 when something is there already) otherwise.</summary>
        public static bool CreateFolder(string path, byte[] securityDescriptor, out int error)
        {
            // Pinned so the collector cannot move the bytes while CreateDirectoryW reads them
            // through a raw pointer.
            var pin = GCHandle.Alloc(securityDescriptor, GCHandleType.Pinned);
            try
            {
                var sa = new SECURITY_ATTRIBUTES
                {
                    Length = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                    SecurityDescriptor = pin.AddrOfPinnedObject()
                };
                bool ok = CreateDirectoryW(path, ref sa);
                error = ok ? 0 : Marshal.GetLastWin32Error();
                return ok;
            }
            finally { pin.Free(); }
        }

        /// <summary>
        /// Deletes the folder only when it is still the object with this id and empty: the delete
        /// goes through the handle that was compared, and Windows refuses it for a folder with
        /// anything in it.
        /// </summary>
        public static void DeleteEmptyFolderIfSame(string path, string fileId)
        {
            int err;
            using (var h = OpenForDelete(path, out err))
            {
                if (h == null) return;
                uint attributes; string id; DateTime creation;
                // The id is checked through the handle that will do the delete. If another object
                // took the path after the id was recorded, the ids differ and nothing is deleted.
                // An unusable id never matches.
                if (!GetInfo(h, out attributes, out id, out creation) || !IsUsableId(id) || id != fileId
                    || (attributes & (uint)System.IO.FileAttributes.Directory) == 0)
                    return;
                // DeleteFile = TRUE; the folder goes once its handles close, here at the end of
                // the using. The result is not checked, so a refused delete leaves the folder in
                // place.
                byte delete = 1;
                SetFileInformationByHandle(h, FileDispositionInfo, ref delete, 1);
            }
        }

        /// <summary>Enables a privilege the process token holds; throws when it does not hold it.</summary>
        public static void EnablePrivilege(string name)
        {
            const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8;
            const int SE_PRIVILEGE_ENABLED = 2;
            SafeAccessTokenHandle token;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            using (token)
            {
                // One entry, enabled; its LUID is filled in next.
                var state = new TOKEN_PRIVILEGES { Count = 1, Attributes = SE_PRIVILEGE_ENABLED };
                if (!LookupPrivilegeValueW(null, name, out state.Luid))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Success with ERROR_NOT_ALL_ASSIGNED means the token does not have it at all.
                bool ok = AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
                // Read at once, before any other call can overwrite it; on success it still tells
                // whether the privilege was assigned.
                int err = Marshal.GetLastWin32Error();
                if (!ok || err == ERROR_NOT_ALL_ASSIGNED) throw new Win32Exception(err);
            }
        }

        static string FinalPath(SafeFileHandle h, int flags)
        {
            // 32768 characters covers the longest extended-length path. When the buffer is short
            // the call returns the size it needs, so n >= Capacity gives null.
            var path = new StringBuilder(32768);
            int n = GetFinalPathNameByHandleW(h, path, path.Capacity, flags);
            return n <= 0 || n >= path.Capacity ? null : path.ToString();
        }

        /// <summary>The final DOS path of a handle, in the form Path.GetFullPath gives; null on failure.</summary>
        public static string RealPath(SafeFileHandle h)
        {
            const int VOLUME_NAME_DOS = 0;
            var path = FinalPath(h, VOLUME_NAME_DOS);
            if (path == null) return null;
            // \\?\UNC\server\share\x becomes \\server\share\x, and \\?\C:\x becomes C:\x.
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path;
        }

        /// <summary>The device path (\Device\HarddiskVolumeN\...) of a handle; null on failure.</summary>
        public static string DeviceName(SafeFileHandle h)
        {
            const int VOLUME_NAME_NT = 2;
            // The same \Device\... form that RunningImageName returns, so the two can be compared.
            return FinalPath(h, VOLUME_NAME_NT);
        }

        /// <summary>The device path of this process's image; null when Windows does not say.</summary>
        public static string RunningImageName()
        {
            const int PROCESS_NAME_NATIVE = 1;
            // size goes in as the buffer length in characters and comes back as the length
            // written.
            int size = 32768;
            var name = new StringBuilder(size);
            return QueryFullProcessImageNameW(GetCurrentProcess(), PROCESS_NAME_NATIVE, name, ref size) ? name.ToString() : null;
        }

        /// <summary>Opens an object by its device path, for its attributes and id; null on failure.</summary>
        public static SafeFileHandle OpenByDeviceName(string deviceName)
        {
            int err;
            // The prefix lets CreateFileW take an NT device path: \Device\HarddiskVolumeN\x opens
            // as \\?\GLOBALROOT\Device\HarddiskVolumeN\x. Only attribute access is asked and all
            // sharing is granted.
            return Open(@"\\?\GLOBALROOT" + deviceName, FILE_READ_ATTRIBUTES | SYNCHRONIZE,
                FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, out err);
        }

        /// <summary>
        /// Sets a service's start type through the SCM and, when given, its delayed flag. Returns 0
        /// or the Win32 error (5 when denied).
        /// </summary>
        public static int SetServiceStart(string name, uint startType, bool? delayed)
        {
            const uint SC_MANAGER_CONNECT = 1, SERVICE_CHANGE_CONFIG = 2, SERVICE_NO_CHANGE = 0xFFFFFFFF;
            const int SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;
            // Connecting is enough to open a service; the change right is asked of the service
            // itself, which is where 5 comes back when denied.
            var scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            if (scm == IntPtr.Zero) return Marshal.GetLastWin32Error();
            try
            {
                var service = OpenServiceW(scm, name, SERVICE_CHANGE_CONFIG);
                if (service == IntPtr.Zero) return Marshal.GetLastWin32Error();
                try
                {
                    // SERVICE_NO_CHANGE and the nulls leave type, error control, binary, group,
                    // account and display name as they are; only the start type changes.
                    if (!ChangeServiceConfigW(service, SERVICE_NO_CHANGE, startType, SERVICE_NO_CHANGE,
                        null, null, IntPtr.Zero, null, null, null, null))
                        return Marshal.GetLastWin32Error();
                    // Runs only after the start type was accepted. If it fails, the start type
                    // stays changed; the two steps are not undone together.
                    if (delayed.HasValue)
                    {
                        int flag = delayed.Value ? 1 : 0;   // SERVICE_DELAYED_AUTO_START_INFO: one BOOL
                        if (!ChangeServiceConfig2W(service, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref flag))
                            return Marshal.GetLastWin32Error();
                    }
                    return 0;
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(scm); }
        }

        // DWMWA_USE_IMMERSIVE_DARK_MODE is 20 since Windows 10 20H1; builds before it used 19.
        const int DarkModeAttribute = 20, DarkModeAttributeOld = 19;

        /// <summary>The window's DWM dark-mode attribute, or null when DWM does not tell.</summary>
        public static int? GetDarkTitleBar(IntPtr hwnd)
        {
            int value;
            // Nonzero means the title bar is dark.
            if (DwmGetWindowAttribute(hwnd, DarkModeAttribute, out value, sizeof(int)) == 0) return value;
            if (DwmGetWindowAttribute(hwnd, DarkModeAttributeOld, out value, sizeof(int)) == 0) return value;
            return null;
        }

        /// <summary>Switches the window's title bar to dark or light.</summary>
        public static void SetDarkTitleBar(IntPtr hwnd, bool dark)
        {
            int value = dark ? 1 : 0;
            // A failure with 20 is taken as the older attribute number, so 19 is tried; that
            // second result is not checked.
            if (DwmSetWindowAttribute(hwnd, DarkModeAttribute, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DarkModeAttributeOld, ref value, sizeof(int));
        }
    }
}
