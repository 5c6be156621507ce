/*
 * Connects as a TCP client to Address and Port and hands the network stream to the base class,
 * which sends on it and reads messages on a background thread until the connection ends;
 * CloseIfAny closes the client, which ends that read.
 */
using System.Net.Sockets;

namespace InputOutputHelper
{
    /// <summary>
    /// Connects to Address and Port; open while connected.
    /// </summary>
    public class TcpClientWrapper : AsciiStreamConnection
    {
        private TcpClient _client;

        protected override void OpenChannel(DigitalConnectionParameters parameters)
        {
            _client = new TcpClient();
            _client.Connect(parameters.Address, parameters.Port);
            ReadMessagesInBackground(_client.GetStream());
        }

        public override void CloseIfAny()
        {
            _client?.Close();
            _client = null;
        }
    }
}
