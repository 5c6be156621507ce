// Stand-in for the measurement application: opens MeasurementApplicationStandIn over TCP or a
// serial port and serves until Enter is pressed or standard input ends.
using System;
using System.Globalization;
using InputOutputHelper;

namespace MeasurementApplication
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "tcp" && args[0] != "com"))
            {
                Console.Error.WriteLine("usage: tcp <address> <port> | com <port name> <baud rate>");
                return 1;
            }

            var comNotTcp = args[0] == "com";
            var number = int.Parse(args[2], CultureInfo.InvariantCulture);
            var parameters = comNotTcp
                ? new DigitalConnectionParameters { PortName = args[1], BaudRate = number }
                : new DigitalConnectionParameters { Address = args[1], Port = number };

            using (var application = new MeasurementApplicationStandIn(comNotTcp))
            {
                application.OpenConnection(parameters);
                Console.WriteLine($"Listening on {args[0]} {args[1]} {args[2]}; press Enter to stop.");
                Console.ReadLine();
            }

            return 0;
        }
    }
}
