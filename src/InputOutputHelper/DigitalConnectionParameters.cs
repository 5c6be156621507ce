namespace InputOutputHelper
{
    /// <summary>
    /// Where a connection goes: an address and a port for TCP, a port name and a baud rate for a
    /// serial port.
    /// </summary>
    public class DigitalConnectionParameters
    {
        /// <summary>
        /// The host to connect to, or the IP address that the server listens on.
        /// </summary>
        public string Address { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// The serial port, such as COM1 or /dev/ttyUSB0.
        /// </summary>
        public string PortName { get; set; }

        public int BaudRate { get; set; }
    }
}
