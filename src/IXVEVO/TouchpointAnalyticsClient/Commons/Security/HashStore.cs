using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Remembers the hash of every file the client wrote, so a file changed by anyone else is
    /// caught. The store itself is kept encrypted in the data folder.
    /// </summary>
    public class HashStore
    {
        public enum HashMatchingResult { MatchingHashes, NotInStore, MismatchHashes }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(HashStore));
        private static readonly Lazy<HashStore> _instance = new Lazy<HashStore>(() => new HashStore());
        public static HashStore Instance => _instance.Value;

        internal static readonly string STORE_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "HashStore.dat");

        private readonly Dictionary<string, string> _hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        /// <summary>
        /// Set once a file did not match its recorded hash.
        /// </summary>
        public bool EvilAfoot { get; private set; }

        private HashStore()
        {
            try
            {
                if (File.Exists(STORE_PATH))
                {
                    var stored = JsonConvert.DeserializeObject<Dictionary<string, string>>(CryptoUtils.DecryptString(File.ReadAllText(STORE_PATH)));
                    foreach (var pair in stored)
                        _hashes[pair.Key] = pair.Value;
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Hash store unreadable, starting with an empty one", e);
            }
        }

        public HashMatchingResult Validate(string path)
        {
            string expected;
            lock (_lock)
            {
                if (!_hashes.TryGetValue(Path.GetFullPath(path), out expected))
                    return HashMatchingResult.NotInStore;
            }
            if (File.Exists(path) && ComputeHash(path) == expected)
                return HashMatchingResult.MatchingHashes;
            EvilAfoot = true;
            return HashMatchingResult.MismatchHashes;
        }

        /// <summary>
        /// Records the current content of a file the client has just written.
        /// </summary>
        internal void Update(string path)
        {
            lock (_lock)
            {
                _hashes[Path.GetFullPath(path)] = ComputeHash(path);
            }
        }

        internal void Persist()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(STORE_PATH));
                File.WriteAllText(STORE_PATH, CryptoUtils.EncryptString(JsonConvert.SerializeObject(_hashes)));
            }
        }

        /// <summary>
        /// Called through reflection when the process exits; a run that saw a mismatch keeps the
        /// store as it was, and a data folder removed by the run (uninstall) stays removed.
        /// </summary>
        private void Save()
        {
            if (!EvilAfoot && Directory.Exists(Path.GetDirectoryName(STORE_PATH)))
                Persist();
        }

        private static string ComputeHash(string path)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
        }
    }
}
