/*
 * Listens for TCP clients on a background thread and serves them one after another. ServeClients
 * accepts a client and then calls ReadMessages on that same thread, so no further client is
 * accepted until the current one's stream ends. While a client is connected its stream is the one
 * SendMessage writes to. IsOpen follows the listener rather than the stream, so the server counts
 * as open even while no client is connected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace InputOutputHelper
{
    /// <summary>
    /// Listens on Address and Port and serves one client at a time; when it leaves, the next one
    /// may connect. Open while listening.
    /// </summary>
    public class TcpServerWrapper : AsciiStreamConnection
    {
        private TcpListener _listener;
        private TcpClient _client;

        public override bool IsOpen => _listener != null;

        protected override void OpenChannel(DigitalConnectionParameters parameters)
        {
            var listener = new TcpListener(IPAddress.Parse(parameters.Address), parameters.Port);
            listener.Start();
            _listener = listener;
            new Thread(() => ServeClients(listener)) { IsBackground = true }.Start();
        }

        private void ServeClients(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        _client = client;
                        ReadMessages(client.GetStream());
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        public override void CloseIfAny()
        {
            // Stopping the listener makes the pending AcceptTcpClient throw, and the catch blocks
            // in ServeClients let the serving thread end quietly.
            _listener?.Stop();
            _listener = null;
            _client?.Close();
        }
    }
}
