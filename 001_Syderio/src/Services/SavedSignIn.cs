/*
 * Keeps the last sign-in name and, if the user chose to remember it, the password in one generic
 * Windows credential. SavedSignIn is what callers use: Load reads through Store,
 * AfterSuccessfulSignIn writes or deletes, and Forget deletes. Store defaults to
 * WindowsCredentialStore, which calls the advapi32 Cred functions. Each SavedSignIn method catches
 * store failures and logs them instead of throwing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Syderio.Services;

public static class SavedSignIn
{
    /// <summary>
    /// Last signed-in name and, when remembered, its password.
    /// </summary>
    public sealed record Saved(string Name, string? Password);

    /// <summary>
    /// The single credential is filed under this target, so changing it leaves any credential
    /// written under the old name unread.
    /// </summary>
    internal const string CredentialTarget = "Syderio/SignIn";

    internal static ISavedPasswordStore Store { get; set; } =
        new WindowsCredentialStore(CredentialTarget);

    /// <summary>
    /// Reads the sign-in from the credential store. Without a stored entry,
    /// the last name is returned without a password.
    /// </summary>
    public static Saved? Load(string lastName)
    {
        try
        {
            var stored = Store.Read();
            // A stored entry with a blank user name counts as no entry, and an empty password
            // becomes null, meaning the name is known but no password is remembered.
            if (stored is { } value && !string.IsNullOrWhiteSpace(value.ClientName))
                return new Saved(value.ClientName,
                    string.IsNullOrEmpty(value.Password) ? null : value.Password);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the method goes on to the fallback
            // below.
            Helpers.Logger.Warn(
                "Could not read the saved Syderio sign-in: " + ex.GetType().Name);
        }

        // Fall back to the last name without a password.
        return string.IsNullOrWhiteSpace(lastName) ? null : new Saved(lastName.Trim(), null);
    }

    public static void AfterSuccessfulSignIn(string name, string? password, bool rememberPassword)
    {
        try
        {
            // When remember is off or the password is empty, any earlier credential is deleted, so
            // unticking the box also clears a password remembered before.
            if (rememberPassword && !string.IsNullOrEmpty(password))
                Store.Write(name.Trim(), password);
            else
                Store.Delete();
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn(
                "Could not update the saved Syderio sign-in: " + ex.GetType().Name);
        }
    }

    /// <summary>Forget the saved password while keeping the name.</summary>
    public static void Forget()
    {
        // Delete removes the whole credential, name included, so a later Load falls back to the
        // lastName the caller passes in.
        try { Store.Delete(); }
        catch (Exception ex)
        {
            Helpers.Logger.Warn(
                "Could not remove the saved Syderio sign-in: " + ex.GetType().Name);
        }
    }
}

internal sealed class WindowsCredentialStore : ISavedPasswordStore
{
    /// <summary>
    /// Error 1168 from CredRead or CredDelete means no credential exists under the target.
    /// </summary>
    private const int CredentialTypeGeneric = 1; // CRED_TYPE_GENERIC
    private const int CredentialPersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE
    private const int ErrorNotFound = 1168;       // ERROR_NOT_FOUND

    private readonly string _target;
    public WindowsCredentialStore(string target) => _target = target;

    public (string ClientName, string Password)? Read()
    {
        // A missing credential gives null, and any other failure is thrown as a Win32Exception.
        if (!CredRead(_target, CredentialTypeGeneric, 0, out nint raw))
        {
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return null;
            throw new Win32Exception(error);
        }
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(raw);
            // The blob is UTF-16; its length is in bytes.
            string password = cred.CredentialBlobSize > 0 && cred.CredentialBlob != nint.Zero
                ? Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / 2) ?? ""
                : "";
            // For example, a 12-byte blob yields a 6-character password. A null user name becomes
            // an empty string, which Load treats as no entry.
            return (cred.UserName ?? "", password);
        }
        finally
        {
            CredFree(raw);
        }
    }

    public void Write(string userName, string password)
    {
        // CREDENTIAL carries the blob by pointer, so the UTF-16 bytes are copied into unmanaged
        // memory: "abc" gives 6 bytes and CredentialBlobSize 6.
        byte[] utf16 = Encoding.Unicode.GetBytes(password);
        nint blob = Marshal.AllocHGlobal(utf16.Length);
        try
        {
            Marshal.Copy(utf16, 0, blob, utf16.Length);
            var cred = new CREDENTIAL
            {
                Type = CredentialTypeGeneric,
                TargetName = _target,
                Comment = "Syderio sign-in (remembered on this computer)",
                CredentialBlobSize = utf16.Length,
                CredentialBlob = blob,
                Persist = CredentialPersistLocalMachine,
                UserName = userName,
            };
            // CredWrite replaces any existing credential with the same target and type, so
            // repeated sign-ins keep a single entry.
            if (!CredWrite(ref cred, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // Clear both copies before releasing memory.
            for (int i = 0; i < utf16.Length; i++) Marshal.WriteByte(blob, i, 0);
            Array.Clear(utf16);
            Marshal.FreeHGlobal(blob);
        }
    }

    public void Delete()
    {
        // A missing credential is not an error here, so callers can delete even when nothing was
        // ever saved.
        if (!CredDelete(_target, CredentialTypeGeneric, 0))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
                throw new Win32Exception(error);
        }
    }

    /// <summary>
    /// The field order and types mirror the native CREDENTIALW layout for sequential marshalling,
    /// so reordering or resizing a field breaks CredRead and CredWrite.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode,
        EntryPoint = "CredReadW")]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode,
        EntryPoint = "CredWriteW")]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode,
        EntryPoint = "CredDeleteW")]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);
}
