using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Clocky10.Support;

/// <summary>
/// Secrets (the ClickUp tokens) in Windows' Credential Manager, one generic credential per key,
/// instead of in the JSON files beside the settings. The secret is stored as UTF-16 bytes.
/// </summary>
internal static class CredentialStore
{
    /// <summary>
    /// Prepended to every key so the entries are recognisable in the Credential Manager's list.
    /// </summary>
    private const string TargetPrefix = "Clocky10:";

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    /// <summary>The secret stored under <paramref name="key"/>, or <c>null</c> when there is none or it can't be read.</summary>
    public static string? Get(string key)
    {
        if (!CredReadW(TargetPrefix + key, CRED_TYPE_GENERIC, 0, out var handle))
        {
            // ERROR_NOT_FOUND is the usual case (no token yet); any other failure also reads as "no
            // token", so the account shows as disconnected instead of breaking the caller.
            var error = Marshal.GetLastPInvokeError();
            if (error != ERROR_NOT_FOUND)
            {
                ActivityLog.Write($"credencial {key} → ERROR al leer ({error})");
            }

            return null;
        }

        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(handle);
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return null;
            }

            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            var value = Encoding.Unicode.GetString(bytes);
            Array.Clear(bytes);
            return value;
        }
        finally
        {
            // The buffer belongs to the credential manager and must go back through CredFree.
            CredFree(handle);
        }
    }

    /// <summary>
    /// Stores <paramref name="value"/> under <paramref name="key"/>, replacing any previous one;
    /// <c>null</c> (or empty) deletes it. A failed write or delete throws
    /// <see cref="Win32Exception"/>; deleting a key that isn't there is not a failure.
    /// </summary>
    public static void Set(string? value, string key)
    {
        var target = TargetPrefix + key;
        if (string.IsNullOrEmpty(value))
        {
            if (!CredDeleteW(target, CRED_TYPE_GENERIC, 0))
            {
                var error = Marshal.GetLastPInvokeError();
                if (error != ERROR_NOT_FOUND)
                {
                    throw new Win32Exception(error);
                }
            }

            return;
        }

        var bytes = Encoding.Unicode.GetBytes(value);
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = Environment.UserName,
            };
            if (!CredWriteW(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
        }
        finally
        {
            // The secret is wiped from both copies before the memory is released.
            Array.Clear(bytes);
            Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length);
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>CREDENTIALW from wincred.h.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string? TargetName;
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

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
