/*
 * Builds a path in a folder, creating the folder if needed, named from 16 hex digits of the
 * SHA-256 of an identity string and 16 of the source file's bytes, so changed content gets a new
 * name.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IconChanger2026;

internal static class ManagedIconPath
{
    public static string For(string folder, string identity, string sourcePath, string extension = ".ico")
    {
        Directory.CreateDirectory(folder);
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).Substring(0, 16);
        string content = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath))).Substring(0, 16);
        return Path.Combine(folder, id + "-" + content + extension);
    }
}
