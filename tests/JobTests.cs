using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InputOutputHelper;
using Xunit;

namespace MercuryRtApiSdk.Tests
{
    public class JobTests
    {
        [Fact]
        public void Projects_AreListedAndLoaded()
        {
            using (var connection = new StandInConnection())
            {
                Assert.False(connection.Client.SendListProjectsCommand("projects", out _));
                Assert.DoesNotContain(connection.Application.Calls, call => call.StartsWith("OnListProjectsCommand"));

                Assert.False(connection.Client.SendLoadCommand(Path.Combine(connection.Folder, "missing.proj")));
                Assert.True(connection.Client.SendLoadCommand(connection.WriteFile("b.proj")));
                connection.WriteFile("a.proj");
                Assert.True(connection.Client.SendListProjectsCommand(connection.Folder, out var projects));
                Assert.Equal(new[] { "a.proj", "b.proj" }, projects);
            }
        }

        [Fact]
        public void SetupFiles_ArriveAsSent()
        {
            using (var connection = new StandInConnection())
            {
                connection.LoadProjectWithTwoProbes();
                var first = connection.WriteFile("first.cal");
                var second = connection.WriteFile("second.cal");
                Assert.True(connection.Client.SendLoadCalibrationCommand(1, first, second));
                Assert.Equal($"OnLoadCalibrationCommand(1, {first}, {second})", connection.LastCall);
                Assert.True(connection.Client.SendLoadThermalCalCommand(2, second));
                Assert.Equal($"OnLoadThermalCalCommand(2, {second})", connection.LastCall);
                var coords = connection.WriteFile("coords.csv", "x,1,2", "y,3,4");
                Assert.True(connection.Client.SendLoadCoordsCommand(coords));
                Assert.Equal($"OnLoadCoords({coords})", connection.LastCall);
                var probes = connection.WriteFile("probes.txt", "p", "q");
                Assert.True(connection.Client.SendImportProbesCommand(probes));
                Assert.Equal($"OnImportProbesCommand({probes})", connection.LastCall);
            }
        }

        [Fact]
        public void Measurement_NeedsLicence_StreamsValuesAndStops()
        {
            using (var connection = new StandInConnection())
            {
                var client = connection.Client;
                var computed = new ConcurrentQueue<double?[]>();
                var stopped = 0;
                var discarded = new ConcurrentQueue<string>();
                client.ValuesComputed += (s, e) => computed.Enqueue(e.Values);
                client.MeasurementStopped += (s, e) => stopped++;
                connection.LoadProjectWithTwoProbes();
                Assert.True(client.SendSetLengthCommand(null, 2.5, "a"));

                // Licensed starts false, so the start is refused and no values may arrive during
                // the next half second.
                Assert.False(client.SendStartCommand(true));
                Thread.Sleep(500);
                Assert.Empty(computed);

                connection.Application.Licensed = true;
                Assert.True(client.SendStartCommand(true));
                for (var i = 0; i < 200 && computed.IsEmpty; i++)
                    Thread.Sleep(10);
                // Probe a has length 2.5 plus offset 0; probe b has no value and is null.
                Assert.Equal(new double?[] { 2.5, null }, computed.First());
                Assert.True(client.SendStopCommand());
                // The stop handler sends the stopped notification, and the assert expects
                // MeasurementStopped to have been raised once by the time SendStopCommand returns.
                Assert.Equal(1, stopped);

                // Recompute sends the values, then another stopped notification. The assert
                // expects that values line to reach MessageDiscarded rather than ValuesComputed.
                // "2.5;" is how OutputDataFormatter joins 2.5 and an empty field for null with
                // ";".
                client.MessageDiscarded += (s, e) => discarded.Enqueue(e.Message);
                Assert.True(client.SendRecomputeCommand());
                Assert.Equal(2, stopped);
                Assert.Equal(new[] { "2.5;" }, discarded);
            }
        }

        [Fact]
        public void Values_InManualTest_HaveOneEntryPerProbe()
        {
            using (var connection = new StandInConnection())
            {
                var client = connection.Client;
                connection.Application.Licensed = true;
                connection.LoadProjectWithTwoProbes();
                // The width is set on probe b only, and the offset is added when values are read,
                // so a stays null and b reads 4 + 0.5 = 4.5.
                Assert.True(client.SendSetWidthCommand(null, 4, "b"));
                Assert.True(client.SendSetOffsetCommand(0.5));
                Assert.True(client.SendStartCommand(false));
                Assert.True(client.SendGetValsCommand(out var values));
                Assert.Equal(new double?[] { null, 4.5 }, values);
                // GETLAST returns the set that GETVALS stored last, so it matches without a new
                // computation.
                Assert.True(client.SendGetLastCommand(out var last));
                Assert.Equal(new double?[] { null, 4.5 }, last);
            }
        }

        [Fact]
        public void ImagesAndExport_WriteTheirFiles()
        {
            using (var connection = new StandInConnection())
            {
                var client = connection.Client;
                connection.LoadProjectWithTwoProbes();
                Assert.True(client.SendSetLengthCommand(null, 1.5, "a"));
                var image = Path.Combine(connection.Folder, "image.png");
                Assert.True(client.SendGetImageCommand(1, 2, image));
                Assert.Equal($"OnGetImageCommand(1, 2, {image})", connection.LastCall);
                var video = Path.Combine(connection.Folder, "video.avi");
                Assert.True(client.SendGetVideoCommand(3, 4, video));
                Assert.Equal($"OnGetVideoCommand(3, 4, {video})", connection.LastCall);
                Assert.True(File.Exists(image) && File.Exists(video));
                var export = Path.Combine(connection.Folder, "values.csv");
                Assert.True(client.SendExportCommand(export));
                // The export is one formatted line ending in a new line; Trim removes that ending,
                // leaving "1.5;" because b has no value.
                Assert.Equal("1.5;", File.ReadAllText(export).Trim());
            }
        }

        [Fact]
        public void ProbeSettings_AreParsedInEachForm()
        {
            using (var connection = new StandInConnection())
            {
                var client = connection.Client;
                connection.LoadProjectWithTwoProbes();
                // The recorded calls show each argument form: a scene id or an empty field, a
                // whole number such as 3 written as "3", and an empty probe id when it is omitted.
                Assert.True(client.SendSetLengthCommand(1, 2.5, "a"));
                Assert.Equal("OnSetLengthCommand(1, 2.5, a)", connection.LastCall);
                Assert.True(client.SendSetTotalLengthCommand(null, 3, "b"));
                Assert.Equal("OnSetTotalLengthCommand(, 3, b)", connection.LastCall);
                Assert.True(client.SendSetWidthCommand(null, 4.25));
                Assert.Equal("OnSetWidthCommand(, 4.25, )", connection.LastCall);
                Assert.True(client.SendSetOffsetCommand(-0.5));
                // A negative offset arrives with its sign, as "-0.5".
                Assert.Equal("OnSetOffsetCommand(-0.5)", connection.LastCall);
            }
        }

        [Fact]
        public void CameraSettings_TakeSceneAndCameraIdsWhenGiven()
        {
            using (var connection = new StandInConnection())
            {
                var client = connection.Client;
                connection.Application.Licensed = true;
                connection.LoadProjectWithTwoProbes();
                Assert.True(client.SendSetImageParametersCommand(1, 2, "GAIN", 3));
                Assert.Equal("OnSetImageParametersCommand(1, 2, GAIN, 3)", connection.LastCall);
                // The decimal 0.75m is recorded as "0.75", and the missing camera id as an empty
                // field.
                Assert.True(client.SendSetCameraParametersCommand(1, null, "EXPOSURE", 0.75m));
                Assert.Equal("OnSetCameraParametersCommand(1, , EXPOSURE, 0.75)", connection.LastCall);
                // A value containing a space, "10 mm", arrives whole as the last argument.
                Assert.True(client.SendCalibrationCommand(null, null, "GRID", "10 mm"));
                Assert.Equal("OnCalibrationCommand(, , GRID, 10 mm)", connection.LastCall);
            }
        }

        [Fact]
        public void Info_ReturnsItsLines()
        {
            using (var connection = new StandInConnection())
            {
                var client = connection.Client;
                connection.Application.Licensed = true;
                connection.LoadProjectWithTwoProbes();
                Assert.True(client.SendSetLengthCommand(null, 2));
                Assert.True(client.SendInfoCommand(out var info));
                Assert.Equal(new[] { "Project: " + Path.Combine(connection.Folder, "test.proj"), "Probes: a, b" }, info);
                // Mobile info pairs each probe with its current value, offset included, giving "a
                // 2" and "b 2".
                Assert.True(client.SendMobileInfoCommand(out var mobileInfo));
                Assert.Equal(new[] { "a 2", "b 2" }, mobileInfo);
            }
        }

        [Fact]
        public void Subscribe_TakesANumber()
        {
            using (var connection = new StandInConnection())
            {
                connection.LoadProjectWithTwoProbes();
                Assert.True(connection.Client.SendSubscribeCommand(7));
                Assert.Equal("OnSubscribeCommand(7)", connection.LastCall);
                // SUBSCRIBE with a word where a number belongs is answered ERROR.
                Assert.Equal("ERROR", connection.Reply("SUBSCRIBE values"));
            }
        }

        [Fact]
        public void ServerReplies_InvalidErrorAndUnknown()
        {
            using (var connection = new StandInConnection())
            {
                // STOP before any project is loaded or any test runs is answered INVALID.
                Assert.Equal("INVALID", connection.Reply("STOP"));
                connection.LoadProjectWithTwoProbes();
                // "none" is not a number: the handler receives null, recorded as an empty
                // argument, returns false, and the reply is ERROR.
                Assert.Equal("ERROR", connection.Reply("SETOFFSET none"));
                Assert.Equal("OnSetOffsetCommand()", connection.LastCall);
                // An unknown keyword is answered UNKNOWN, and the handler receives only the
                // command's first word.
                Assert.Equal("UNKNOWN", connection.Reply("MEASURE now"));
                Assert.Equal("OnUnknownCommand(MEASURE)", connection.LastCall);
            }
        }

        [Fact]
        public void ClientWaiting_TimesOutAndDiscardsUnusedLines()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the client.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new MercuryRtApiClient(false) { TimeoutMs = 300 })
                {
                    var discarded = new ConcurrentQueue<string>();
                    client.MessageDiscarded += (s, e) => discarded.Enqueue(e.Message);
                    client.OpenConnection(new DigitalConnectionParameters { Address = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
                    using (var peer = listener.AcceptTcpClient())
                    {
                        // The peer answers the command with a line that is no identifier.
                        var stream = peer.GetStream();
                        // The peer reads the command line, then answers "1\r\n", which is not a
                        // reply identifier, so the client keeps waiting.
                        new Thread(() =>
                        {
                            new StreamReader(stream).ReadLine();
                            stream.Write(new byte[] { (byte)'1', (byte)'\r', (byte)'\n' }, 0, 3);
                        }).Start();
                        var watch = Stopwatch.StartNew();
                        Assert.False(client.SendDetectCommand());
                        // With no valid reply, SendDetectCommand returns false only after the 300
                        // ms timeout; the range allows 10 ms of timer slack below it and slow
                        // machines above it.
                        Assert.InRange(watch.ElapsedMilliseconds, 290, 2000);
                        // The unused line may be reported after the send has returned, so the test
                        // waits up to two seconds for it.
                        for (var i = 0; i < 200 && discarded.IsEmpty; i++)
                            Thread.Sleep(10);
                        Assert.Equal(new[] { "1" }, discarded);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
