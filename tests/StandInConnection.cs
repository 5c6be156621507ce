using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InputOutputHelper;
using MeasurementApplication;
using MercuryRtApiSdk;
using Xunit;

namespace MercuryRtApiSdk.Tests
{
    /// <summary>
    /// The stand-in listening on 127.0.0.1 and a free port, a client connected to it, and a
    /// temporary folder for the files that commands name.
    /// </summary>
    public sealed class StandInConnection : IDisposable
    {
        public StandInConnection()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Parameters = new DigitalConnectionParameters { Address = "127.0.0.1", Port = ((IPEndPoint)probe.LocalEndpoint).Port };
            probe.Stop();
            Application.OpenConnection(Parameters);
            Client.OpenConnection(Parameters);
            Directory.CreateDirectory(Folder);
        }

        public DigitalConnectionParameters Parameters { get; }

        public MeasurementApplicationStandIn Application { get; } = new MeasurementApplicationStandIn(false);

        public MercuryRtApiClient Client { get; } = new MercuryRtApiClient(false);

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public string LastCall => Application.Calls.Last();

        public string WriteFile(string name, params string[] lines)
        {
            var path = Path.Combine(Folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Loads a project and imports the probes a and b.
        /// </summary>
        public void LoadProjectWithTwoProbes()
        {
            Assert.True(Client.SendLoadCommand(WriteFile("test.proj", "fps=25")));
            Assert.True(Client.SendImportProbesCommand(WriteFile("probes.txt", "a", "b")));
        }

        /// <summary>
        /// Sends a raw command and returns the first line that comes back.
        /// </summary>
        public string Reply(string command)
        {
            var replies = new ConcurrentQueue<string>();
            // Messages already queued are flushed before the handler is attached, so they never
            // count as the reply. Later flushes raise MessageDiscarded, which is how replies are
            // collected.
            Client.MessageQueue.FlushMessageQueue();
            EventHandler<MessageEventArgs> onDiscarded = (s, e) => replies.Enqueue(e.Message);
            Client.MessageDiscarded += onDiscarded;
            Assert.True(Client.TestSendMessage(command));
            // Polls up to 200 times at 10 ms each, about two seconds in all, and stops at the
            // first reply.
            for (var i = 0; i < 200 && replies.IsEmpty; i++)
            {
                Thread.Sleep(10);
                Client.MessageQueue.FlushMessageQueue();
            }
            // Detached so that later flushes in the same test do not add to this queue. If nothing
            // arrived, FirstOrDefault returns null.
            Client.MessageDiscarded -= onDiscarded;
            return replies.FirstOrDefault();
        }

        public void Dispose()
        {
            Client.Dispose();
            Application.Dispose();
            // The recursive delete also removes every file written by WriteFile.
            Directory.Delete(Folder, true);
        }
    }
}
