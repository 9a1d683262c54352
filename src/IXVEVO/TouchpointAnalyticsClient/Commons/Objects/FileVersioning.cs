using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Stages file writes and lands them together on Commit, recording each file's hash in the
    /// hash store. A write with no open transaction lands at once.
    /// </summary>
    public class FileVersioning
    {
        private static readonly Lazy<FileVersioning> _instance = new Lazy<FileVersioning>(() => new FileVersioning());
        public static FileVersioning Instance => _instance.Value;

        private readonly Dictionary<string, string> _pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private bool _inTransaction;

        private FileVersioning() { }

        public void BeginTransaction()
        {
            lock (_lock)
            {
                _pending.Clear();
                _inTransaction = true;
            }
        }

        public void SetString(FileInfo file, string content)
        {
            lock (_lock)
            {
                _pending[file.FullName] = content;
                if (!_inTransaction)
                    WritePending();
            }
        }

        /// <summary>
        /// Appends to what this transaction has staged for the file; the file's earlier content is
        /// replaced on Commit.
        /// </summary>
        public void AppendString(FileInfo file, string content)
        {
            lock (_lock)
            {
                string staged;
                _pending.TryGetValue(file.FullName, out staged);
                _pending[file.FullName] = staged + content;
                if (!_inTransaction)
                    WritePending();
            }
        }

        public void Commit()
        {
            lock (_lock)
            {
                WritePending();
                _inTransaction = false;
            }
        }

        private void WritePending()
        {
            foreach (var pair in _pending)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pair.Key));
                File.WriteAllText(pair.Key, pair.Value, new UTF8Encoding(false));
                HashStore.Instance.Update(pair.Key);
            }
            if (_pending.Count > 0)
                HashStore.Instance.Persist();
            _pending.Clear();
        }
    }
}
