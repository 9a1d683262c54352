using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication
{
    /// <summary>
    /// HEPHelper used as a helper class to send messages to Harmony Engine.
    /// </summary>
    public class HEPHelper
    {
        /// <summary>
        /// Signalled by a received message or a disconnect. Connect and SendMessage both wait on
        /// it.
        /// </summary>
        private AutoResetEvent _AutoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts as Error, so Connect reports failure unless a Connection message is parsed in
        /// time.
        /// </summary>
        private HEPMessagesEnum _LastReceivedMessage = HEPMessagesEnum.Error;
        private NamedPipeClient _NamedPipeClient;
        private int _IsConnecting;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(HEPHelper));
        /// <summary>
        /// Timeout in milliseconds, 5000 = 5 seconds, used for every wait on the event.
        /// </summary>
        private static int NAMED_PIPE_TIMEOUT = 5 * 1000;  //5 seconds

        /// <summary>
        /// Connect to the Harmony Engine at the given PipeGUID.
        /// </summary>
        /// <param name="pGuid"></param>
        /// <returns>True if connected else false</returns>
        public bool Connect(string pGuid)
        {
            // Returns false at once if a connect is already under way. It does not wait for that
            // connect to finish.
            bool success = false;

            if (Interlocked.CompareExchange(ref _IsConnecting, 1, 0) == 0)
            {
                // A message from an earlier connection must not count as this one's greeting.
                _LastReceivedMessage = HEPMessagesEnum.Error;
                Task.Run(() =>
                {
                    try
                    {
                        _NamedPipeClient = new NamedPipeClient(pGuid, true);
                        _NamedPipeClient.MessageReceived += OnMessageReceived;
                        _NamedPipeClient.DisconnectedEvent += OnDisconnected;
                        _NamedPipeClient.Start();
                    }
                    catch(Exception e)
                    {
                        // If the constructor threw, _NamedPipeClient may still be null or hold the
                        // previous client. The exception stays inside the task and is not seen by
                        // Connect.
                        if (_NamedPipeClient != null)
                        {
                            _NamedPipeClient.MessageReceived -= OnMessageReceived;
                            _NamedPipeClient.DisconnectedEvent -= OnDisconnected;
                        }

                        throw new Exception("Exception during connecting process", e);
                    }
                });
                // A wait that times out falls through, and the result then depends only on
                // _LastReceivedMessage.
                _AutoResetEvent.WaitOne(NAMED_PIPE_TIMEOUT);
                Interlocked.Exchange(ref _IsConnecting, 0);

                if (_LastReceivedMessage == HEPMessagesEnum.Connection)
                    success = true;
            }
            else
            {
                LOG.Info("Connection process is already on going");
            }

            return success;
        }

        /// <summary>
        /// Suspend monitoring of the Harmony Engine.
        /// </summary>
        /// <returns>True if succeeded else false</returns>
        public bool SuspendMonitoring()
        {
            // Message format is "pipeName:Command:". The reply must start with the same pipe name.
            // Throws if Connect never created a client.
            return SendMessage(String.Format("{0}:{1}:", _NamedPipeClient.PipeName, HEPMessagesEnum.Suspend));
        }

        /// <summary>
        /// Resume monitoring of the Harmony Engine.
        /// </summary>
        /// <returns>True if succeeded else false</returns>
        public bool ResumeMonitoring()
        {
            return SendMessage(String.Format("{0}:{1}:", _NamedPipeClient.PipeName, HEPMessagesEnum.Resume));
        }

        /// <summary>
        /// Sends a message to the Harmony Engine. Returns true if connected, message has been sent successfully, and responded to sucessfully.
        /// </summary>
        /// <param name="pMessage"></param>
        /// <returns>True if succeded else false</returns>
        private bool SendMessage(String pMessage)
        {
            bool success = false;

            // True only when the engine answers ACK before the wait times out.
            if (_NamedPipeClient.IsConnected)
            {
                _LastReceivedMessage = HEPMessagesEnum.Error;
                _NamedPipeClient.SendMessage(pMessage);
                success = _AutoResetEvent.WaitOne(NAMED_PIPE_TIMEOUT) && _LastReceivedMessage == HEPMessagesEnum.ACK;
            }

            return success;
        }

        /// <summary>
        /// Called when the pipe is disconnected.
        /// </summary>
        /// <param name="pPipeStream"></param>
        private void OnDisconnected(AbstractConnectionService pPipeStream)
        {
            LOG.InfoFormat("Named Pipe server disconnected {0}", pPipeStream);
            _AutoResetEvent.Set();
        }
        
        /// <summary>
        /// Callback invoked when a message is received.
        /// </summary>
        /// <param name="pMessage"></param>
        private string OnMessageReceived(AbstractConnectionService aServer, string pMessage)
        {
            // The reply's first part must match the pipe name, ignoring case. The second part is
            // parsed as a command name, also ignoring case.
            string[] messageParts = pMessage.Split(':');

            if ((messageParts.Length > 1) && (!string.IsNullOrEmpty(messageParts[0])) && (messageParts[0].ToLower() == _NamedPipeClient.PipeName.ToLower()))
            {
                // An unknown command counts as Error, not as the enum's default (ACK).
                _LastReceivedMessage = Enum.TryParse(messageParts[1], true, out HEPMessagesEnum received) ? received : HEPMessagesEnum.Error;
            }
            else
            {
                LOG.InfoFormat("Message received is invalid: " + pMessage);
            }
            // The event is set even for invalid messages, so a waiter wakes without a usable
            // result.
            _AutoResetEvent.Set();

            LOG.InfoFormat("Message received from Server Named Pipe: " + pMessage);
            return pMessage;
        }
    }
}
