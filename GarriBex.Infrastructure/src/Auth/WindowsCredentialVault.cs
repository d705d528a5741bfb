/*
 * Stores an access and refresh token pair as one generic Windows Credential Manager entry under a
 * single target name, serialized as UTF-8 JSON. Save writes the entry, Read returns null when
 * CredRead fails or the blob is empty or deserializes to null, and Clear deletes it. All three go
 * through the Advapi32 P/Invoke declarations and the CREDENTIAL layout below.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace GarriBex.Infrastructure.Auth;

/// <summary>Windows Credential Manager stores the authentication secret outside plaintext JSON configuration.</summary>
public sealed class WindowsCredentialVault
{
    private readonly string Target;
    public WindowsCredentialVault(string target = "GarriBexStudio/Auth") => Target = target;

    public void Save(string accessToken, string refreshToken)
    {
        var json = JsonSerializer.Serialize(new TokenBundle(accessToken, refreshToken));
        var bytes = Encoding.UTF8.GetBytes(json);
        // This unmanaged copy of the JSON bytes is for the native call; it is freed in finally
        // whether or not CredWrite succeeds.
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // Writing the same target and type replaces the existing entry.
            var credential = new CREDENTIAL
            {
                Type = CredTypeGeneric,
                TargetName = Target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName,
                Comment = "GarriBex Studio authentication tokens"
            };
            // If the blob exceeds Credential Manager's size limit, or the write fails for another
            // reason, the Win32 error code is thrown.
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeCoTaskMem(blob); }
    }

    public (string Access, string Refresh)? Read()
    {
        // Any failure, including no stored entry, returns null without reporting the error.
        if (!CredRead(Target, CredTypeGeneric, 0, out var ptr)) return null;
        // CredFree releases the native buffer that CredRead allocated, so the blob must be copied
        // out before the finally runs.
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (c.CredentialBlob == IntPtr.Zero || c.CredentialBlobSize == 0) return null;
            var bytes = new byte[c.CredentialBlobSize];
            Marshal.Copy(c.CredentialBlob, bytes, 0, bytes.Length);
            // Malformed JSON throws JsonException rather than returning null; the JSON literal
            // null yields null.
            return JsonSerializer.Deserialize<TokenBundle>(Encoding.UTF8.GetString(bytes)) is { } tokens ? (tokens.AccessToken, tokens.RefreshToken) : null;
        }
        finally { CredFree(ptr); }
    }

    /// <summary>
    /// The result of CredDelete is ignored, so clearing a missing entry does nothing and reports
    /// nothing.
    /// </summary>
    public void Clear() => CredDelete(Target, CredTypeGeneric, 0);

    [DllImport("Advapi32.dll", EntryPoint="CredWriteW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);
    [DllImport("Advapi32.dll", EntryPoint="CredReadW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);
    [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree([In] IntPtr cred);
    [DllImport("Advapi32.dll", EntryPoint="CredDeleteW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool CredDelete(string target, int type, int flags);

    /// <summary>
    /// Field order and types mirror the native CREDENTIALW structure; reordering them corrupts the
    /// marshalled data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags, Type; public string TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize; public IntPtr CredentialBlob; public uint Persist, AttributeCount;
        public IntPtr Attributes; public string TargetAlias, UserName;
    }
    private const int CredTypeGeneric = 1, CredPersistLocalMachine = 2;
    private sealed record TokenBundle(string AccessToken, string RefreshToken);
}
