using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using log4net;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    /// <summary>
    /// Client end of a local named pipe; messages travel one a line in both directions.
    /// </summary>
    public class NamedPipeClient : AbstractConnectionService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NamedPipeClient));
        private const int CONNECT_TIMEOUT = 5 * 1000;

        private readonly bool _autoReconnect;
        private NamedPipeClientStream _pipe;
        private StreamWriter _writer;

        /// <param name="autoReconnect">Connect again when the server drops the connection.</param>
        public NamedPipeClient(string pipeName, bool autoReconnect)
        {
            PipeName = pipeName;
            _autoReconnect = autoReconnect;
        }

        public string PipeName { get; }

        public bool IsConnected => _pipe != null && _pipe.IsConnected;

        /// <summary>
        /// Connects (throws when no server answers within 5 seconds), then reads the server's
        /// messages on a background thread.
        /// </summary>
        public override void Start()
        {
            Connect();
            new Thread(Read) { IsBackground = true }.Start();
        }

        public override void SendMessage(string message)
        {
            _writer.WriteLine(message);
        }

        private void Connect()
        {
            _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            _pipe.Connect(CONNECT_TIMEOUT);
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
        }

        private void Read()
        {
            try
            {
                do
                {
                    var reader = new StreamReader(_pipe);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        OnMessageReceived(line);
                    _pipe.Dispose();
                    OnDisconnected();
                    if (_autoReconnect)
                        Connect();
                } while (_autoReconnect);
            }
            catch (Exception e)
            {
                LOG.Info("Named pipe " + PipeName + " closed: " + e.Message);
            }
        }
    }
}
