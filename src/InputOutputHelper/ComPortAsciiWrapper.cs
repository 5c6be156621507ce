using System.IO.Ports;

namespace InputOutputHelper
{
    /// <summary>
    /// A serial port, named by PortName and run at BaudRate; open while the port is.
    /// </summary>
    public class ComPortAsciiWrapper : AsciiStreamConnection
    {
        private readonly bool _hardwareHandshake;
        private SerialPort _port;

        /// <param name="hardwareHandshake">True for RTS/CTS flow control, false for none.</param>
        public ComPortAsciiWrapper(bool hardwareHandshake)
        {
            _hardwareHandshake = hardwareHandshake;
        }

        protected override void OpenChannel(DigitalConnectionParameters parameters)
        {
            _port = new SerialPort(parameters.PortName, parameters.BaudRate)
            {
                Handshake = _hardwareHandshake ? Handshake.RequestToSend : Handshake.None
            };
            _port.Open();
            ReadMessagesInBackground(_port.BaseStream);
        }

        public override void CloseIfAny()
        {
            _port?.Close();
            _port = null;
        }
    }
}
