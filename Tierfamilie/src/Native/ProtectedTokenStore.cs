/*
 * Keeps one sign-in token on disk as a per-user DPAPI blob behind ITokenStore. ProtectedTokenStore
 * encodes the token as UTF-8, has Dpapi protect it with a fixed entropy and writes the bytes to a
 * file under AppPaths; Read reverses this. When no file exists, Read falls back to
 * LegacyCredential, copies any token found there into the file and then deletes the credential
 * entry, so the move happens once. Idle separately reports how long the user has gone without
 * keyboard or mouse input.
 */
using System.Runtime.InteropServices;
using System.Text;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Native;

/// <summary>
/// The sign-in token, DPAPI-protected in the app's data folder. An entry left in the credential
/// manager by older versions is moved over on first read.
/// </summary>
internal sealed class ProtectedTokenStore : ITokenStore
{
    /// <summary>
    /// Passed to both Protect and Unprotect; a blob only decrypts with the same bytes, so changing
    /// this makes every stored token unreadable and Read returns null.
    /// </summary>
    private static readonly byte[] Entropy = "pets.example/windows/token"u8.ToArray();

    private static string FilePath => AppPaths.File("token.bin");

    public string? Read()
    {
        if (File.Exists(FilePath))
        {
            byte[] stored;
            // Access denial is rethrown as IOException with the original as inner exception, so
            // callers handle one exception type for read failures.
            try { stored = File.ReadAllBytes(FilePath); }
            catch (UnauthorizedAccessException ex) { throw new IOException(ex.Message, ex); }
            // Unprotect gives null when DPAPI rejects the blob, and that is reported as no token;
            // an existing file never falls through to the credential manager.
            var plain = Dpapi.Unprotect(stored, Entropy);
            return plain is null ? null : Encoding.UTF8.GetString(plain);
        }
        var legacy = LegacyCredential.Read();
        if (string.IsNullOrEmpty(legacy)) return null;
        // Only InvalidOperationException, which Save throws when protection fails, is caught; then
        // the old entry is kept and the token is still returned for this run.
        try { Save(legacy); }
        catch (InvalidOperationException) { return legacy; }
        // The credential is removed only after a successful save, so a failed write never loses
        // the token.
        LegacyCredential.Delete();
        return legacy;
    }

    public void Save(string token)
    {
        var bytes = Dpapi.Protect(Encoding.UTF8.GetBytes(token), Entropy)
            ?? throw new InvalidOperationException("Die Anmeldung konnte nicht gespeichert werden.");
        AppPaths.WriteAllBytes(FilePath, bytes);
    }

    public void Delete()
    {
        // Both exceptions are swallowed so that a file which can't be deleted doesn't stop the
        // legacy entry from being removed too.
        try { File.Delete(FilePath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        LegacyCredential.Delete();
    }
}

/// <summary>Per-user data protection (CryptProtectData), never prompting.</summary>
internal static class Dpapi
{
    private const int CRYPTPROTECT_UI_FORBIDDEN = 1;

    private struct DATA_BLOB { public int cbData; public nint pbData; }

    [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB input, string description, ref DATA_BLOB entropy,
        nint reserved, nint prompt, int flags, out DATA_BLOB output);

    [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB input, nint description, ref DATA_BLOB entropy,
        nint reserved, nint prompt, int flags, out DATA_BLOB output);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint mem);

    public static byte[]? Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);

    public static byte[]? Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

    /// <summary>
    /// Copies data and entropy into unmanaged blobs, calls the chosen CryptoAPI function and copies
    /// its output into a managed array; null means the call failed. The inner finally frees the
    /// system-allocated output with LocalFree, the outer one the two buffers from Blob.
    /// </summary>
    private static byte[]? Run(byte[] data, byte[] entropy, bool protect)
    {
        var input = Blob(data);
        var salt = Blob(entropy);
        try
        {
            DATA_BLOB output;
            // CRYPTPROTECT_UI_FORBIDDEN makes any case that would need a prompt fail instead; the
            // description is stored in the blob on protect, and unprotect passes 0 so it isn't
            // retrieved.
            bool ok = protect
                ? CryptProtectData(ref input, "Tierfamilie", ref salt, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, out output)
                : CryptUnprotectData(ref input, 0, ref salt, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, out output);
            if (!ok) return null;
            try
            {
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                LocalFree(output.pbData);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
            Marshal.FreeHGlobal(salt.pbData);
        }
    }

    private static DATA_BLOB Blob(byte[] data)
    {
        // At least one byte is allocated so an empty array still gets a valid pointer, while
        // cbData keeps the true length of 0.
        nint buffer = Marshal.AllocHGlobal(Math.Max(1, data.Length));
        Marshal.Copy(data, 0, buffer, data.Length);
        return new DATA_BLOB { cbData = data.Length, pbData = buffer };
    }
}

/// <summary>The token as older versions kept it: a generic entry in the Windows credential manager.</summary>
internal static class LegacyCredential
{
    private const string Target = "Tierfamilie/tierfamilie.de";
    private const int CRED_TYPE_GENERIC = 1;

    /// <summary>
    /// Field order and types follow the native CREDENTIALW layout, which PtrToStructure relies on
    /// when reading the returned memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint cred);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint cred);

    public static string? Read()
    {
        try
        {
            // No entry, an empty blob or any exception yields null, so an unreadable entry looks
            // the same as none.
            if (!CredRead(Target, CRED_TYPE_GENERIC, 0, out var handle)) return null;
            try
            {
                var cred = Marshal.PtrToStructure<CREDENTIAL>(handle);
                if (cred.CredentialBlob == 0 || cred.CredentialBlobSize == 0) return null;
                var bytes = new byte[cred.CredentialBlobSize];
                Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                CredFree(handle);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Delete()
    {
        try { CredDelete(Target, CRED_TYPE_GENERIC, 0); }
        catch (Exception) { }
    }
}

/// <summary>
/// Time since the last keyboard or mouse input (LASTINPUTINFO against the tick count).
/// After <see cref="After"/> without input the user counts as away.
/// </summary>
internal static class Idle
{
    private struct LASTINPUTINFO { public uint cbSize, dwTime; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    public static TimeSpan SinceInput
    {
        get
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // Both values are millisecond tick counts; the unchecked uint subtraction stays right
            // across the 32-bit wrap, e.g. tick 1000 after a wrap minus dwTime 4294966296 gives
            // 2000 ms. If the call fails, zero is returned and the user counts as present.
            return GetLastInputInfo(ref info)
                ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime))
                : TimeSpan.Zero;
        }
    }

    public static readonly TimeSpan After = TimeSpan.FromMinutes(5);
}
