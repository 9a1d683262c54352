// Stand-in for the native FusionManagedWrapper (Windows catalog hashing), which these machines lack.
// It computes the file's real SHA-256 hash as 64 upper-case hex characters, the form of DLL_HASHES.
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FusionManagedWrapper
{
    public static class NativeCatalogHashMethods
    {
        public static void CalculateCatalogHash(string path, StringBuilder hash, int size)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                hash.Clear();
                foreach (byte b in sha.ComputeHash(stream))
                    hash.Append(b.ToString("X2"));
                if (hash.Length > size - 1) hash.Length = size - 1;
            }
        }
    }
}
