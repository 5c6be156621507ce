/*
 * Wraps one point-to-point ASCII channel: a COM port, a TCP server or a TCP client, chosen once at
 * construction. Incoming lines go to the subclass's OnMessageReceived. Outgoing lines go through
 * SendMessage, which turns any send exception into a ConnectionLost event and a false result
 * instead of throwing.
 */
using System;
using InputOutputHelper;

namespace MercuryRtApiSdk
{
    public abstract class ClientServerBase : IDisposable
    {
        // Each message sent from this application shall use all the delimiters, in the order specified,
        // for maximum interoperability with any extended uses of this connection by the API client.
        private static readonly string[] MessageDelimiters = {"\r\n", "\r", "\n"};

        private readonly IAsciiPointToPointConnection _communicationChannel;

        protected ClientServerBase(bool comNotTcp, bool isServer)
        {
            // comNotTcp takes precedence, so isServer only matters for TCP.
            if (comNotTcp)
                _communicationChannel = new ComPortAsciiWrapper(false);
            else if (isServer)
                _communicationChannel = new TcpServerWrapper();
            else
                _communicationChannel = new TcpClientWrapper();

            // Subscribed for the object's lifetime and detached again in Dispose.
            _communicationChannel.MessageReceived += OnMessageReceived;
        }

        public bool IsRunning => _communicationChannel.IsOpen;

        public event EventHandler<MessageEventArgs> MessageSent;
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        protected abstract void OnMessageReceived(object sender, MsgReceivedEventArgs<string> e);

        public void OpenConnection(DigitalConnectionParameters connectionParameters)
        {
            _communicationChannel.Open(connectionParameters, MessageDelimiters);
        }

        public void CloseConnectionIfAny()
        {
            _communicationChannel.CloseIfAny();
        }

        protected bool SendMessage(string message) 
        {
            try {
                // Only CRLF, the first delimiter, is appended; MessageSent still reports the text
                // without it.
                _communicationChannel.SendMessage(message + MessageDelimiters[0]);
            }
            catch (Exception ex) {
                // Send failures are reported as a lost connection, and MessageSent is not raised
                // for that message.
                ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(ex));
                return false;
            }
            
            MessageSent?.Invoke(this, new MessageEventArgs(message));

            return true;
        }

        internal bool TestSendMessage(string message) => SendMessage(message);

        #region IDisposable

        public virtual void Dispose()
        {
            // The handler is detached before disposal, so the channel stops calling into this
            // instance.
            _communicationChannel.MessageReceived -= OnMessageReceived;
            _communicationChannel.Dispose();
        }

        #endregion
    }
}
