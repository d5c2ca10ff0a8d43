using System.Reflection;
using System.Security.Cryptography;

namespace QuameRo;

/// <summary>The few .NET 8 members the code calls, for net48 (Windows and Mono).</summary>
static class Net8Compat
{
    // net48 has DPAPI and the event log everywhere it runs (Mono provides both).
    extension(OperatingSystem)
    {
        public static bool IsWindows() => true;
    }

    extension(File)
    {
        // File.Replace swaps in one step, so readers never see a missing or partial file.
        public static void Move(string source, string dest, bool overwrite)
        {
            if (overwrite && File.Exists(dest)) File.Replace(source, dest, null);
            else File.Move(source, dest);
        }
    }

    extension(Environment)
    {
        // The program's own file, never the mono binary that hosts it.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(SHA256)
    {
        public static async Task<byte[]> HashDataAsync(Stream stream, CancellationToken token)
        {
            using var sha = SHA256.Create();
            var buffer = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                sha.TransformBlock(buffer, 0, n, null, 0);
            sha.TransformFinalBlock(buffer, 0, 0);
            return sha.Hash;
        }
    }

    extension(HttpContent content)
    {
        public Task CopyToAsync(Stream stream, CancellationToken token) => content.CopyToAsync(stream);
    }
}
