/*
 * Verifies that a named-pipe server or a given process runs the expected executable under the
 * expected account, and toggles system file-system auditing together with a per-folder
 * failure-audit rule. Callers enable the security privilege first, because DirectoryAudit opens
 * the target folder with system-security access to read and write its SACL. Folder paths pass
 * through Normalize and then ValidateFolderScope. Next, the DirectoryAudit constructor walks the
 * path one component at a time, holding every handle open so the chain cannot be swapped while the
 * rule is added or removed. EventPath maps paths reported in events back to the same normalized
 * drive-letter form, and ContainsTarget tests them against the audited folder.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace VMMonitor.FolderAudit
{
  internal static class WindowsAudit
  {
    /// <summary>
    /// Audit subcategory that ReadSystemPolicy and WriteSystemPolicy query and set;
    /// ReadSystemPolicy refuses a result tagged with any other subcategory.
    /// </summary>
    private static readonly Guid FileSystem = new Guid("0cce921d-69ae-11d9-bed3-505054503030");
    /// <summary>
    /// Access mask of the audit rule; OwnAceIndex matches only an ACE whose mask equals this value
    /// exactly, so changing it orphans rules written earlier.
    /// </summary>
    internal const int WriteMask = 0x00010000 | 0x00000100 | 0x00000040 | 0x00000010 | 0x00000004 | 0x00000002;
    private const uint ReadControl = 0x00020000, AccessSystemSecurity = 0x01000000, ReadAttributes = 0x00000080, OpenDirectoryNoFollow = 0x02200000;
    private const uint OwnerInformation = 0x00000001, SaclInformation = 0x00000008;
    internal const uint SystemFailure = 0x00000002;
    internal const uint SystemDisabled = 0x00000004;
    /// <summary>
    /// Rule flags: inherited by files and subfolders, logging failed access only; OwnAceIndex
    /// compares these flags for equality.
    /// </summary>
    private const AceFlags AuditFlags = AceFlags.ObjectInherit | AceFlags.ContainerInherit | AceFlags.FailedAccess;

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeFileHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageName(SafeFileHandle process, uint flags, StringBuilder image, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(SafeFileHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeFileHandle token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(SafeFileHandle token, bool disable, ref TokenPrivileges privileges, uint length, IntPtr previous, IntPtr returned);
    [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool AuditQuerySystemPolicy(Guid[] subcategories, uint count, out IntPtr policy);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct AuditPolicy { public Guid Subcategory; public uint Flags; public Guid Category; }
    [DllImport("advapi32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool AuditSetSystemPolicy(ref AuditPolicy policy, uint count);
    [DllImport("advapi32.dll")] private static extern void AuditFree(IntPtr memory);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr attributes, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetVolumeInformation(string root, IntPtr label, uint labelSize, out uint serial, out uint component, out uint flags, StringBuilder fileSystem, uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetWindowsDirectory(StringBuilder directory, uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint QueryDosDevice(string name, StringBuilder target, uint size);
    [StructLayout(LayoutKind.Sequential)] private struct Luid { public uint Low; public int High; }
    [StructLayout(LayoutKind.Sequential)] private struct TokenPrivileges { public uint Count; public Luid Luid; public uint Attributes; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint size, uint flags);
    /// <summary>
    /// Managed layout of the by-handle file information record; the field order must match the
    /// native struct for GetFileInformationByHandle to fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct FileInformation
    {
      public uint Attributes;
      [MarshalAs(UnmanagedType.Struct)] public System.Runtime.InteropServices.ComTypes.FILETIME Creation;
      [MarshalAs(UnmanagedType.Struct)] public System.Runtime.InteropServices.ComTypes.FILETIME Access;
      [MarshalAs(UnmanagedType.Struct)] public System.Runtime.InteropServices.ComTypes.FILETIME Write;
      public uint Volume, LengthHigh, LengthLow, Links, IndexHigh, IndexLow;
    }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);
    [DllImport("advapi32.dll")] private static extern uint GetSecurityInfo(SafeFileHandle handle, int type, uint sections, out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);
    [DllImport("advapi32.dll")] private static extern uint SetSecurityInfo(SafeFileHandle handle, int type, uint sections, IntPtr owner, IntPtr group, IntPtr dacl, byte[] sacl);
    [DllImport("advapi32.dll")] private static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Returns true only if the pipe's server process matches expectedPid when one is given, runs
    /// as sid, and has an image path equal, ignoring case, to serverPath or, when that is null,
    /// VMMonitor.exe in the application base directory.
    /// </summary>
    internal static bool IsExpectedServer(NamedPipeClientStream pipe, SecurityIdentifier sid, string serverPath = null, uint expectedPid = 0)
    {
      uint pid;
      // An expectedPid of zero skips the pid comparison, leaving identity and image checks only.
      if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid) || (expectedPid != 0 && pid != expectedPid)) return false;
      using (SafeFileHandle process = OpenProcess(0x1000, false, pid)) // PROCESS_QUERY_LIMITED_INFORMATION
      {
        SafeFileHandle token;
        if (process.IsInvalid || !OpenProcessToken(process.DangerousGetHandle(), 0x0008, out token)) return false; // TOKEN_QUERY
        using (token) using (WindowsIdentity identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
          if (!sid.Equals(identity.User)) return false;
          // Holds 32768 characters; size goes in as the buffer capacity and comes back as the
          // written length, and a path that does not fit makes the call fail and the check return
          // false.
          StringBuilder image = new StringBuilder(32768);
          uint size = (uint)image.Capacity;
          return QueryFullProcessImageName(process, 0, image, ref size) &&
            string.Equals(image.ToString(), serverPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VMMonitor.exe"), StringComparison.OrdinalIgnoreCase);
        }
      }
    }
    /// <summary>
    /// Must run before DirectoryAudit is constructed, since opening a folder for SACL access and
    /// setting it need this privilege on the process token.
    /// </summary>
    internal static void EnableSecurityPrivilege()
    {
      SafeFileHandle token;
      if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out token)) throw new Win32Exception();
      using (token)
      {
        Luid luid;
        if (!LookupPrivilegeValue(null, "SeSecurityPrivilege", out luid)) throw new Win32Exception();
        TokenPrivileges privileges = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 0x00000002 };
        // AdjustTokenPrivileges can return true without granting the privilege, so the last error
        // is read afterwards and any nonzero value is raised.
        if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)) throw new Win32Exception();
        int error = Marshal.GetLastWin32Error();
        if (error != 0) throw new Win32Exception(error);
      }
    }

    /// <summary>
    /// Returns the bare file name of pid's image, or null unless the process was alive at operation
    /// and runs as owner.
    /// </summary>
    internal static string ConfirmProcessImage(uint pid, DateTime operation, SecurityIdentifier owner)
    {
      using (SafeFileHandle process = OpenProcess(0x1000, false, pid))
      {
        long operationTime = operation.ToFileTimeUtc(), created, exited, kernel, user;
        SafeFileHandle token;
        // Rejects a process created after the operation or exited before it, so a recycled pid
        // cannot be credited; for example, a process created at 10:00:05 fails for an operation at
        // 10:00:00.
        if (process.IsInvalid || !GetProcessTimes(process, out created, out exited, out kernel, out user) || created == 0 || created > operationTime || (exited != 0 && exited < operationTime) || !OpenProcessToken(process.DangerousGetHandle(), 0x0008, out token)) return null;
        using (token) using (WindowsIdentity identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
          if (!owner.Equals(identity.User)) return null;
          StringBuilder image = new StringBuilder(32768);
          uint size = (uint)image.Capacity;
          return QueryFullProcessImageName(process, 0, image, ref size) ? Path.GetFileName(image.ToString()) : null;
        }
      }
    }

    /// <summary>
    /// Returns the current flags of the file-system subcategory; the buffer from the query is
    /// always freed, even when the subcategory check throws.
    /// </summary>
    internal static uint ReadSystemPolicy()
    {
      IntPtr memory;
      if (!AuditQuerySystemPolicy(new[] { FileSystem }, 1, out memory)) throw new Win32Exception();
      try { AuditPolicy policy = Marshal.PtrToStructure<AuditPolicy>(memory); if (policy.Subcategory != FileSystem) throw new InvalidOperationException("Unknown audit subcategory"); return policy.Flags; }
      finally { AuditFree(memory); }
    }
    internal static void WriteSystemPolicy(uint flags)
    {
      // Zero is sent as SystemDisabled, so writing back a zero flags value turns auditing off.
      AuditPolicy policy = new AuditPolicy { Subcategory = FileSystem, Flags = flags == 0 ? SystemDisabled : flags };
      if (!AuditSetSystemPolicy(ref policy, 1)) throw new Win32Exception();
    }
    /// <summary>
    /// Accepts only absolute drive-letter paths below a root, four to 1024 characters long; for
    /// example "d:\Data\" trims to "d:\Data" and passes, while "C:\" and "\\host\share" throw.
    /// </summary>
    internal static string Normalize(string path)
    {
      if (string.IsNullOrEmpty(path) || path.Length > 1024 || path.Length < 4 || path[1] != ':' || path[2] != '\\' || path[0] < 'A' || (path[0] > 'Z' && path[0] < 'a') || path[0] > 'z')
        throw new ArgumentException("unsupported_folder");
      string normalized = path.TrimEnd('\\');
      // Each component must be nonempty and must not start with '$', end in a dot or space, or
      // hold invalid file-name characters, which rejects doubled separators such as "C:\a\\b".
      foreach (string part in normalized.Substring(3).Split('\\'))
        if (part.Length == 0 || part[0] == '$' || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
          throw new ArgumentException("unsupported_folder");
      return Path.GetFullPath(normalized);
    }

    /// <summary>
    /// Appending a separator to root keeps "C:\Data2" from counting as inside "C:\Data".
    /// </summary>
    private static bool Within(string path, string root) { return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); }
    private static void ValidateFolderScope(string path)
    {
      // Refuses a folder that is the user profile or an ancestor of it.
      if (Within(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path)) throw new ArgumentException("unsupported_folder");
      StringBuilder windows = new StringBuilder(1024);
      uint length = GetWindowsDirectory(windows, (uint)windows.Capacity);
      if (length == 0 || length >= windows.Capacity) throw new Win32Exception();
      // Both directions are tested, so neither the Windows directory, anything under it, nor any
      // folder containing it is allowed.
      if (Within(path, windows.ToString()) || Within(windows.ToString(), path)) throw new ArgumentException("unsupported_folder");
      foreach (Environment.SpecialFolder special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
      {
        string protectedPath = Environment.GetFolderPath(special);
        if (!string.IsNullOrEmpty(protectedPath) && (Within(path, protectedPath) || Within(protectedPath, path))) throw new ArgumentException("unsupported_folder");
      }
    }
    /// <summary>
    /// Returns the first device target mapped to drive, such as "C:", or null when the lookup
    /// fails; the result buffer is a multi-string, so only the part before the first null character
    /// is kept.
    /// </summary>
    internal static string DosDevice(string drive)
    {
      StringBuilder target = new StringBuilder(1024);
      return QueryDosDevice(drive, target, (uint)target.Capacity) == 0 ? null : target.ToString().Split('\0')[0];
    }
    /// <summary>
    /// Converts an event's path to Normalize form, or null if it cannot: for drive "C:" mapped to
    /// "\Device\HarddiskVolume3", "\Device\HarddiskVolume3\Data\x" becomes "C:\Data\x".
    /// </summary>
    internal static string EventPath(string input, string drive)
    {
      if (string.IsNullOrEmpty(input)) return null;
      if (input.StartsWith("\\??\\") || input.StartsWith("\\\\?\\")) input = input.Substring(4);
      if (input.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase))
      {
        string prefix = DosDevice(drive);
        // A device path on any volume other than drive's is discarded rather than guessed.
        if (prefix == null || !input.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase)) return null;
        input = drive + input.Substring(prefix.Length);
      }
      try { return Normalize(input); } catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Holds open handles along the path of one audited folder and edits that folder's SACL;
    /// dispose it to release every handle.
    /// </summary>
    internal sealed class DirectoryAudit : IDisposable
    {
      /// <summary>
      /// One handle per path component in root-to-target order, kept open for the object's
      /// lifetime.
      /// </summary>
      private readonly List<SafeFileHandle> locks = new List<SafeFileHandle>();
      private readonly SecurityIdentifier owner;
      private readonly string originalPath;
      /// <summary>
      /// Last handle, the target folder itself, the only one opened with security access.
      /// </summary>
      private SafeFileHandle File { get { return locks[locks.Count - 1]; } }
      /// <summary>
      /// Volume serial, file index and creation time in hex, identifying the folder across renames
      /// and distinguishing a recreated folder at the same path.
      /// </summary>
      internal string Identity { get; }
      private RawAcl Sacl { get; set; }
      internal DirectoryAudit(string path, SecurityIdentifier owner)
      {
        this.owner = owner; originalPath = path; ValidateFolderScope(path);
        string root = Path.GetPathRoot(path), current = root;
        StringBuilder fileSystem = new StringBuilder(16);
        DriveType type = new DriveInfo(root).DriveType;
        // The drive type and file system are checked before any handle is opened, so unsupported
        // volumes fail with a named reason.
        if (type == DriveType.NoRootDirectory || type == DriveType.Unknown) throw new ArgumentException("volume_unavailable");
        if (type != DriveType.Fixed && type != DriveType.Removable) throw new ArgumentException("unsupported_volume");
        uint serial, component, flags;
        if (!GetVolumeInformation(root, IntPtr.Zero, 0, out serial, out component, out flags, fileSystem, (uint)fileSystem.Capacity)) ThrowPathError();
        if (fileSystem.ToString() != "NTFS") throw new ArgumentException("unsupported_volume");
        try
        {
          FileInformation info = new FileInformation();
          foreach (string part in path.Substring(root.Length).Split('\\'))
          {
            current = Path.Combine(current, part);
            // Only the final component needs security access; parents are opened just to read
            // attributes and hold them in place.
            uint access = ReadAttributes; if (current.Length == path.Length) access |= ReadControl | AccessSystemSecurity;
            SafeFileHandle handle = CreateFile(@"\\?\" + current, access, 3, IntPtr.Zero, 3, OpenDirectoryNoFollow, IntPtr.Zero);
            // The handle is stored before its validity check so the catch block disposes it on
            // every failure.
            locks.Add(handle);
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info)) ThrowPathError();
            // Each component must have the directory bit set and the reparse-point bit clear,
            // refusing files and links.
            if ((info.Attributes & (16 | 1024)) != 16) throw new ArgumentException("unsupported_folder");
          }
          StringBuilder final = new StringBuilder(2048);
          uint finalLength = GetFinalPathNameByHandle(File, final, (uint)final.Capacity, 0);
          // The resolved path of the held handle must equal the requested one, ignoring case, or
          // the folder is refused.
          if (finalLength == 0 || finalLength >= final.Capacity || !final.ToString().Equals(@"\\?\" + path, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("unsupported_folder");
          // Fields come from the last loop pass, the target folder, each printed as eight hex
          // digits, for example "1a2b3c4d:0000000500001f2a:01d9a0b2c3d4e5f6".
          Identity = string.Format("{0:x8}:{1:x8}{2:x8}:{3:x8}{4:x8}", info.Volume, info.IndexHigh, info.IndexLow, info.Creation.dwHighDateTime, info.Creation.dwLowDateTime);
          Sacl = ReadSacl();
        }
        catch { Dispose(); throw; }
      }
      /// <summary>
      /// True when path is the audited folder or lies under it through real directories without
      /// reparse points; each step is opened afresh and closed in reverse order.
      /// </summary>
      internal bool ContainsTarget(string path)
      {
        if (path.Equals(originalPath, StringComparison.OrdinalIgnoreCase)) return true;
        if (!Within(path, originalPath)) return false;
        string[] parts = path.Substring(originalPath.Length + 1).Split('\\');
        List<SafeFileHandle> proof = new List<SafeFileHandle>();
        string current = originalPath;
        try
        {
          for (int index = 0; index < parts.Length; index++)
          {
            current = Path.Combine(current, parts[index]);
            bool final = index == parts.Length - 1;
            SafeFileHandle handle = CreateFile(@"\\?\" + current, ReadAttributes, 3, IntPtr.Zero, 3, OpenDirectoryNoFollow, IntPtr.Zero);
            int error = Marshal.GetLastWin32Error();
            proof.Add(handle);
            // A failed open counts as inside only for the last component with error 2, so a
            // deleted target still matches; any other failure rejects.
            if (handle.IsInvalid) return final && error == 2;
            FileInformation info;
            if (!GetFileInformationByHandle(handle, out info) || (info.Attributes & 1024) != 0 || (!final && (info.Attributes & 16) == 0)) return false;
          }
          return true;
        }
        finally { for (int index = proof.Count - 1; index >= 0; index--) proof[index].Dispose(); }
      }
      /// <summary>
      /// Reads owner and SACL through the held handle, throws unless the owner is this instance's
      /// owner, and returns a managed copy of the SACL or an empty one when none exists.
      /// </summary>
      private RawAcl ReadSacl()
      {
        IntPtr ownerPointer, groupPointer, dacl, sacl, descriptor;
        uint result = GetSecurityInfo(File, 1, WindowsAudit.OwnerInformation | SaclInformation, out ownerPointer, out groupPointer, out dacl, out sacl, out descriptor);
        if (result != 0) throw new Win32Exception((int)result);
        try
        {
          if (ownerPointer == IntPtr.Zero || !owner.Equals(new SecurityIdentifier(ownerPointer))) throw new ArgumentException("not_folder_owner");
          // The descriptor is copied into managed bytes so the native buffer can be freed in
          // finally.
          byte[] bytes = new byte[(int)GetSecurityDescriptorLength(descriptor)];
          Marshal.Copy(descriptor, bytes, 0, bytes.Length);
          return new RawSecurityDescriptor(bytes, 0).SystemAcl ?? new RawAcl(GenericAcl.AclRevision, 1);
        }
        finally { LocalFree(descriptor); }
      }
      /// <summary>
      /// Maps the last error to named argument errors for unavailable volumes and missing folders;
      /// any other code is raised as is.
      /// </summary>
      private static void ThrowPathError()
      {
        int error = Marshal.GetLastWin32Error();
        if (error == 15 || error == 21 || error == 1167) throw new ArgumentException("volume_unavailable");
        if (error == 2 || error == 3) throw new ArgumentException("folder_missing");
        throw new Win32Exception(error);
      }
      /// <summary>
      /// Index of the first ACE equal to the rule AddAce writes (same flags, audit type, mask and
      /// owner, no callback), or -1 when absent.
      /// </summary>
      internal int OwnAceIndex()
      {
        for (int index = 0; index < Sacl.Count; index++)
        {
          CommonAce ace = Sacl[index] as CommonAce;
          if (ace == null || ace.AceFlags != AuditFlags || ace.AceQualifier != AceQualifier.SystemAudit || ace.IsCallback) continue;
          if (ace.AccessMask == WriteMask && owner.Equals(ace.SecurityIdentifier)) return index;
        }
        return -1;
      }
      internal void AddAce()
      {
        // Places the new ACE after the explicit ACEs and ahead of the first inherited one.
        int index = 0; while (index < Sacl.Count && !Sacl[index].IsInherited) index++;
        Sacl.InsertAce(index, new CommonAce(AuditFlags, AceQualifier.SystemAudit, WriteMask, owner, false, null));
        Commit();
        // Re-reading after Commit confirms the rule survived the write; if not, the method throws.
        Sacl = ReadSacl();
        if (OwnAceIndex() < 0) throw new InvalidOperationException("Windows did not retain the failure audit rule");
      }
      /// <summary>
      /// A negative index, as OwnAceIndex returns when absent, is ignored; the in-memory SACL is
      /// written without re-reading.
      /// </summary>
      internal void RemoveAce(int index) { if (index >= 0) { Sacl.RemoveAce(index); Commit(); } }
      /// <summary>
      /// Serializes the current in-memory SACL and writes only the SACL section through the held
      /// target handle.
      /// </summary>
      private void Commit()
      {
        byte[] bytes = new byte[Sacl.BinaryLength];
        Sacl.GetBinaryForm(bytes, 0);
        uint result = SetSecurityInfo(File, 1, WindowsAudit.SaclInformation, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, bytes);
        if (result != 0) throw new Win32Exception((int)result);
      }
      /// <summary>
      /// Closes handles from target back to root, reverse of the order opened.
      /// </summary>
      public void Dispose() { for (int index = locks.Count - 1; index >= 0; index--) locks[index].Dispose(); }
    }
  }
}
