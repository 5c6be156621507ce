using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using InputOutputHelper;
using MeasurementApplication;
using Xunit;

namespace MercuryRtApiSdk.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void Tcp_AnswersCommandsAndListsAndServesTheNextClient()
        {
            using (var connection = new StandInConnection())
            {
                var project = connection.WriteFile("one.proj");
                connection.WriteFile("two.proj");
                Assert.True(connection.Client.SendLoadCommand(project));
                Assert.True(connection.Client.SendListProjectsCommand(connection.Folder, out var projects));
                Assert.Equal(new[] { "one.proj", "two.proj" }, projects);

                // After the first client closes, the server's accept loop takes the next one. The
                // project loaded earlier is still reported, because it is held by the application,
                // not by the connection.
                connection.Client.CloseConnectionIfAny();
                using (var next = new MercuryRtApiClient(false))
                {
                    next.OpenConnection(connection.Parameters);
                    Assert.True(next.SendInfoCommand(out var info));
                    Assert.Equal("Project: " + project, info[0]);
                }
            }
        }

        [Fact]
        public void SerialPair_AnswersCommand()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var serverPort = Path.Combine(folder, "A");
            var clientPort = Path.Combine(folder, "B");
            // socat joins two raw, non-echoing pseudo-terminals and links them as A and B in the
            // temporary folder, giving one serial port for each side.
            using (var socat = Process.Start("socat", $"pty,raw,echo=0,link={serverPort} pty,raw,echo=0,link={clientPort}"))
            {
                try
                {
                    // Waits up to about two seconds, 100 times 20 ms, for both links to appear
                    // before either side opens its port.
                    for (var i = 0; i < 100 && !(File.Exists(serverPort) && File.Exists(clientPort)); i++)
                        Thread.Sleep(20);
                    using (var application = new MeasurementApplicationStandIn(true))
                    using (var client = new MercuryRtApiClient(true))
                    {
                        application.OpenConnection(new DigitalConnectionParameters { PortName = serverPort, BaudRate = 9600 });
                        client.OpenConnection(new DigitalConnectionParameters { PortName = clientPort, BaudRate = 9600 });
                        Assert.True(client.SendInfoCommand(out var info));
                        Assert.Equal(new[] { "Project: none", "Probes:" }, info);
                    }
                }
                finally
                {
                    // socat is stopped and awaited before the folder is deleted, because its links
                    // live in that folder.
                    socat.Kill();
                    socat.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void Send_OnClientNeverOpened_ReturnsFalseAndRaisesConnectionLost()
        {
            using (var client = new MercuryRtApiClient(false))
            {
                Exception lost = null;
                client.ConnectionLost += (s, e) => lost = e.Exception;
                // The send is expected to return false and to raise ConnectionLost carrying an
                // exception, not to throw.
                Assert.False(client.SendDetectCommand());
                Assert.NotNull(lost);
            }
        }
    }
}
