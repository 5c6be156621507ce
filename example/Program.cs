// The library's short example: a program that controls the measurement application through
// MercuryRtApiClient and prints each command with what came back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using InputOutputHelper;
using MercuryRtApiSdk;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly four arguments are required, and the first must name the transport; any
            // other input prints the usage and returns 1 before anything is connected.
            if (args.Length != 4 || (args[0] != "tcp" && args[0] != "com"))
            {
                Console.Error.WriteLine("usage: tcp <address> <port> <project file> | com <port name> <baud rate> <project file>");
                return 1;
            }

            var comNotTcp = args[0] == "com";
            // args[2] is the TCP port or the baud rate, depending on the transport; it is parsed
            // in the invariant culture, and text that is not a number throws here instead of
            // printing the usage.
            var number = int.Parse(args[2], CultureInfo.InvariantCulture);
            var parameters = comNotTcp
                ? new DigitalConnectionParameters { PortName = args[1], BaudRate = number }
                : new DigitalConnectionParameters { Address = args[1], Port = number };
            // Made absolute so that the paths sent for LOAD and LISTPROJECTS do not depend on this
            // program's working directory.
            var projectFile = Path.GetFullPath(args[3]);
            var projectFolder = Path.GetDirectoryName(projectFile);

            // The same flag that chose the parameters is given to the client.
            using (var client = new MercuryRtApiClient(comNotTcp))
            {
                client.OpenConnection(parameters);
                Print("LOAD " + projectFile, client.SendLoadCommand(projectFile));
                // projects may be null when the command fails; Print then prints only the status
                // line.
                Print("LISTPROJECTS " + projectFolder, client.SendListProjectsCommand(projectFolder, out var projects), projects);
                Print("GETINFO", client.SendInfoCommand(out var info), info);
                Print("SETOFFSET 1.5", client.SendSetOffsetCommand(1.5));
                Print("START MANUAL", client.SendStartCommand(false));
                // Probes without a value come back as null and are printed as "(none)".
                Print("GETVALS", client.SendGetValsCommand(out var values), values.Select(value => value?.ToString(CultureInfo.InvariantCulture) ?? "(none)"));
                Print("STOP", client.SendStopCommand());
                client.CloseConnectionIfAny();
            }

            return 0;
        }

        /// <summary>
        /// Prints one "OK" or "failed" line for the command, then each extra line indented by two
        /// spaces; a null list adds nothing.
        /// </summary>
        private static void Print(string command, bool result, IEnumerable<string> lines = null)
        {
            Console.WriteLine(command + ": " + (result ? "OK" : "failed"));
            foreach (var line in lines ?? Enumerable.Empty<string>())
                Console.WriteLine("  " + line);
        }
    }
}
