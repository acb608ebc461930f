/*
 * Produces the connection key that the user copies into iCUE. The key is 32 random bytes, created
 * once and kept on disk encrypted with Windows DPAPI for the current user. It is returned as 64
 * lowercase hex characters. Load either decrypts the existing file or generates and stores a new
 * key, and Transform does the native encrypt or decrypt round trip through crypt32.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace CalendarCountdown.Helper;

internal static class ConnectionIdentity
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input, string? description, IntPtr entropy, IntPtr reserved,
        IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved,
        IntPtr prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr pointer);

    private static byte[] Transform(byte[] bytes, bool encrypt)
    {
        // The input goes into an unmanaged buffer because the native call takes a pointer. The
        // outer finally frees it whether or not the call succeeds.
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            var done = encrypt
                ? CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            if (!done) throw new CryptographicException();
            try
            {
                // The output buffer is allocated by crypt32, so it is released with LocalFree
                // rather than the managed allocator once its bytes are copied out.
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { Marshal.FreeHGlobal(input.Data); }
    }

    public static string Load(string? stateDirectory = null)
    {
        var directory = stateDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalendarCountdownHelper");
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, "connection-key.dpapi");
        byte[] bytes;
        if (File.Exists(file))
        {
            bytes = Transform(File.ReadAllBytes(file), false);
        }
        else
        {
            // On the first run a fresh key is generated and only its encrypted form is stored.
            // Later runs read this file back, so deleting it produces a new key.
            bytes = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(file, Transform(bytes, true));
        }
        // A decrypted payload of any other length is rejected rather than used; for example, a
        // 16-byte result throws here.
        if (bytes.Length != 32) throw new CryptographicException();
        // Each byte becomes two hex digits, so 32 bytes give 64 characters; for example, bytes
        // 0xAB 0x01 give "AB01", lowered to "ab01".
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
