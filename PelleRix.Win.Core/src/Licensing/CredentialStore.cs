using System.Runtime.InteropServices;
using System.Text;

namespace PelleRix.Win.Core.Licensing;

/// <summary>
/// The licence secrets as generic credentials in the Windows Credential Manager, one per name,
/// stored for this user on this machine only. Off Windows advapi32 is not there, so every read
/// is Failed and every write false: the licence code degrades as it does for any store error.
/// </summary>
public sealed class CredentialStore : ISecretStore
{
    private const string Prefix = "PelleRix/";
    private const uint GenericType = 1;          // CRED_TYPE_GENERIC
    private const uint PersistLocalMachine = 2;  // CRED_PERSIST_LOCAL_MACHINE: survives logoff, never roams
    private const int ErrorNotFound = 1168;      // ERROR_NOT_FOUND

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    public StoreRead Read(string name)
    {
        try
        {
            if (!CredRead(Prefix + name, GenericType, 0, out var handle))
                return new StoreRead(Marshal.GetLastWin32Error() == ErrorNotFound ? StoreReadStatus.Missing : StoreReadStatus.Failed, null);
            try
            {
                var credential = Marshal.PtrToStructure<Credential>(handle);
                var blob = new byte[credential.CredentialBlobSize];
                if (blob.Length > 0) Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
                return new StoreRead(StoreReadStatus.Value, Encoding.UTF8.GetString(blob));
            }
            finally { CredFree(handle); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return new StoreRead(StoreReadStatus.Failed, null);
        }
    }

    public bool Write(string name, string value)
    {
        // UTF-8 rather than UTF-16: the values are ASCII, and the blob is capped at 2560 bytes.
        var blob = Encoding.UTF8.GetBytes(value);
        var pinned = GCHandle.Alloc(blob, GCHandleType.Pinned);
        try
        {
            var credential = new Credential
            {
                Type = GenericType,
                TargetName = Prefix + name,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = pinned.AddrOfPinnedObject(),
                Persist = PersistLocalMachine,
            };
            return CredWrite(ref credential, 0);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
        finally { pinned.Free(); }
    }

    // The interface has no result for a delete: an entry already gone and a store that can't
    // be reached are both left as they are.
    public void Delete(string name)
    {
        try { CredDelete(Prefix + name, GenericType, 0); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
