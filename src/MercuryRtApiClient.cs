/*
 * Client side of a line-based command protocol. Most commands flush stale queued lines, send one
 * line, then poll the queue for up to TimeoutMs for an OK, ERROR, INVALID or UNKNOWN reply, and
 * succeed only on OK. Query commands also collect the lines that arrive before that reply. Two
 * flags shared with OnMessageReceived decide where each incoming line goes: a STOPPED line ends a
 * test, lines during an AUTO test become ValuesComputed events, and everything else is queued for
 * the waiting command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using InputOutputHelper;

namespace MercuryRtApiSdk
{
    public sealed class MercuryRtApiClient : ClientServerBase
    {
        /// <summary>
        /// Owned by this client and disposed in Dispose; its idle timer discards lines that no
        /// command waited for.
        /// </summary>
        internal ClientMessageQueue MessageQueue { get; } = new ClientMessageQueue();
        /// <summary>
        /// Setting this also sets the queue's idle-timer interval, so one value controls both the
        /// reply wait and the idle flush.
        /// </summary>
        public int TimeoutMs { get => MessageQueue.TimeoutMs; set => MessageQueue.TimeoutMs = value; }

        public MercuryRtApiClient(bool comNotTcp) : base(comNotTcp, false)
        {
            // Fixed for the client's lifetime from default output settings; ParseValues splits on
            // it.
            ValueDelimiter = new OutputFormatParameters().ValueDelimiter;
            // Re-raised with this client as the sender, so handlers see one source for discarded
            // lines.
            MessageQueue.MessageDiscarded += (s, e) => MessageDiscarded?.Invoke(this, new MessageEventArgs(e.Message));
        }

        // API server status command methods.

        public bool SendListProjectsCommand(string path, out string[] listedProjects)
        {
            // Flushing first keeps leftovers from earlier exchanges out of the project list.
            MessageQueue.FlushMessageQueue();

            // Trim drops the trailing space when path is empty or null, so the command becomes
            // just "LISTPROJECTS".
            var command = string.Join(" ", "LISTPROJECTS", path).Trim();

            if (!SendMessage(command))
            {
                listedProjects = new string[0];
                return false;
            }

            var projectsMessageList = new List<string>();
            // Each line before the notification becomes one entry; on timeout the result is false,
            // but the lines collected so far are still returned.
            var notification = MessageQueue.AwaitNotificationMessage(projectsMessageList);
            listedProjects = projectsMessageList.ToArray();
            return notification;
        }

        public bool SendCreateProjectCommand(double fps, string imageDirPath, string projectPath)
        {
            // Invariant culture keeps a dot decimal separator, so 29.97 is sent as "29.97" in any
            // locale; both paths are quoted so that spaces inside them survive.
            var command = string.Join(" ", "CREATEPROJECT", fps.ToString(CultureInfo.InvariantCulture), Quote(imageDirPath), Quote(projectPath));
            return SendCommand(command);
        }

        public bool SendLoadCommand(string path)
        {
            var command = string.Join(" ", "LOAD", path).Trim();
            return SendCommand(command);
        }

        public bool SendLoadCalibrationCommand(int? sceneId, params string[] calibrationFilePaths)
        {
            // Each path is quoted and the quoted paths are joined with spaces; a null sceneId adds
            // an empty field to the join.
            var pathList = string.Join(" ", calibrationFilePaths.Select(Quote));
            var command = string.Join(" ", "LOADCALIBRATION", sceneId, pathList);
            return SendCommand(command);
        }

        public bool SendLoadThermalCalCommand(int? sceneId, string path)
        {
            var command = string.Join(" ", "LOADTHERMALCAL", sceneId, path).Trim();
            return SendCommand(command);
        }

        public bool SendLoadCoordsCommand(string path)
        {
            var command = string.Join(" ", "LOADCOORDS", path);
            return SendCommand(command);
        }

        public bool SendStartCommand(bool modeAutoNotManual)
        {
            // Set before sending so that values an AUTO test streams right after the reply are
            // raised as events; in MANUAL, the replies of GETVALS and GETLAST stay queued.
            _computedValuesExpected = modeAutoNotManual;
            var command = string.Join(" ", "START", modeAutoNotManual ? "AUTO" : "MANUAL");
            var sendResult = SendCommandWithExpectedStop(command);
            // This clears streaming even when a test was already running, while the stop tracking
            // left by SendCommandWithExpectedStop stays on.
            if (!sendResult)
                _computedValuesExpected = false;
            return sendResult;
        }

        public bool SendRecomputeCommand()
        {
            // RECOMPUTE is also answered by a later STOPPED, so it uses stop tracking.
            return SendCommandWithExpectedStop("RECOMPUTE");
        }

        public bool SendStopCommand()
        {
            return SendCommandWithExpectedStop("STOP");
        }

        public bool SendGetValsCommand(out double?[] values)
        {
            return SendCommandWithExpectedValues("GETVALS", out values);
        }

        public bool SendGetLastCommand(out double?[] values)
        {
            return SendCommandWithExpectedValues("GETLAST", out values);
        }

        public bool SendGetImageCommand(int? sceneId, int? cameraId, string path)
        {
            var command = "GETIMAGE";
            // Omitted ids leave no gap; for example, null scene, camera 2 and path "x" give
            // "GETIMAGE 2 x".
            if (sceneId.HasValue)
                command += " " + sceneId;
            if (cameraId.HasValue)
                command += " " + cameraId;
            command = string.Join(" ", command, path).Trim();
            return SendCommand(command);
        }

        public bool SendGetVideoCommand(int? sceneId, int? cameraId, string path)
        {
            var command = "GETVIDEO";
            if (sceneId.HasValue)
                command += " " + sceneId;
            if (cameraId.HasValue)
                command += " " + cameraId;
            command = string.Join(" ", command, path).Trim();
            return SendCommand(command);
        }

        public bool SendExportCommand(string path)
        {
            var command = string.Join(" ", "EXPORT", path).Trim();
            return SendCommand(command);
        }

        public bool SendDetectCommand()
        {
            return SendCommand("DETECT");
        }

        public bool SendClearCommand()
        {
            return SendCommand("CLEAR");
        }

        public bool SendResetProbesCommand()
        {
            return SendCommand("RESETPROBES");
        }

        public bool SendSetLengthCommand(int? sceneId, double value, string probeId = "")
        {
            // For example, a null scene, 1.5 and "p1" give "SETLENGTH 1.5 p1"; scene 3 gives
            // "SETLENGTH 3 1.5 p1".
            var command = sceneId != null ?
                string.Join(" ", "SETLENGTH", sceneId, value.ToString(CultureInfo.InvariantCulture)).Trim() :
                string.Join(" ", "SETLENGTH", value.ToString(CultureInfo.InvariantCulture)).Trim();

            // The probe id is appended only when it is non-empty, so the default "" sends no probe
            // field.
            if (!string.IsNullOrEmpty(probeId)) {
                command = command + " " + probeId;
            }

            return SendCommand(command);
        }

        public bool SendSetTotalLengthCommand(int? sceneId, double value, string probeId = "")
        {
            var command = sceneId != null ?
                string.Join(" ", "SETTOTALLENGTH", sceneId, value.ToString(CultureInfo.InvariantCulture)).Trim() :
                string.Join(" ", "SETTOTALLENGTH", value.ToString(CultureInfo.InvariantCulture)).Trim();

            if (!string.IsNullOrEmpty(probeId)) {
                command = command + " " + probeId;
            }

            return SendCommand(command);
        }

        public bool SendSetWidthCommand(int? sceneId, double value, string probeId = "")
        {
            var command = sceneId != null ?
                string.Join(" ", "SETWIDTH", sceneId, value.ToString(CultureInfo.InvariantCulture)).Trim() :
                string.Join(" ", "SETWIDTH", value.ToString(CultureInfo.InvariantCulture)).Trim();

            if (!string.IsNullOrEmpty(probeId)) {
                command = command + " " + probeId;
            }

            return SendCommand(command);
        }

        public bool SendSetOffsetCommand(double offset)
        {
            var command = string.Join(" ", "SETOFFSET", offset.ToString(CultureInfo.InvariantCulture)).Trim();
            return SendCommand(command);
        }

        public bool SendSetShadingCommand()
        {
            return SendCommand("SETSHADING");
        }

        public bool SendImportProbesCommand(string path)
        {
            var command = string.Join(" ", "IMPORTPROBES", path).Trim();
            return SendCommand(command);
        }

        public bool SendSetImageParametersCommand(int? sceneId, int? cameraId, string command, int? set)
        {
            var fullCommand = "SETIMAGEPARAMETERS";
            if (sceneId.HasValue)
                fullCommand += " " + sceneId;
            if (cameraId.HasValue)
                fullCommand += " " + cameraId;
            fullCommand = string.Join(" ", fullCommand, command).Trim();
            // A null set joins as an empty string, and Trim then removes the trailing space it
            // leaves.
            fullCommand = string.Join(" ", fullCommand, set).Trim();
            return SendCommand(fullCommand);
        }

        public bool SendSetCameraParametersCommand(int? sceneId, int? cameraId, string command, decimal? value)
        {
            var fullCommand = "SETCAMERAPARAMETERS";
            if (sceneId.HasValue)
                fullCommand += " " + sceneId;
            if (cameraId.HasValue)
                fullCommand += " " + cameraId;
            fullCommand = string.Join(" ", fullCommand, command).Trim();
            // A null value is dropped the same way; decimals use invariant culture for a dot
            // separator.
            fullCommand = string.Join(" ", fullCommand, value?.ToString(CultureInfo.InvariantCulture)).Trim();
            return SendCommand(fullCommand);
        }

        public bool SendInfoCommand(out string[] infoList)
        {
            MessageQueue.FlushMessageQueue();

            if (!SendMessage("GETINFO"))
            {
                infoList = new string[0];
                return false;
            }

            var infoMessageList = new List<string>();
            // Every line before the notification is returned as one info entry, as with
            // LISTPROJECTS.
            var notification = MessageQueue.AwaitNotificationMessage(infoMessageList);
            infoList = infoMessageList.ToArray();
            return notification;
        }

        public bool SendMobileInfoCommand(out string[] infoList)
        {
            MessageQueue.FlushMessageQueue();

            if (!SendMessage("GETMOBILEINFO"))
            {
                infoList = new string[0];
                return false;
            }

            var infoMessageList = new List<string>();
            var notification = MessageQueue.AwaitNotificationMessage(infoMessageList);
            infoList = infoMessageList.ToArray();
            return notification;
        }

        public bool SendCalibrationCommand(int? sceneId, int? cameraId, string command, string value)
        {
            var fullCommand = "CALIBRATION";
            if (sceneId.HasValue)
                fullCommand += " " + sceneId;
            if (cameraId.HasValue)
                fullCommand += " " + cameraId;
            fullCommand = string.Join(" ", fullCommand, command).Trim();
            fullCommand = string.Join(" ", fullCommand, value).Trim();
            return SendCommand(fullCommand);
        }

        public bool SendSubscribeCommand(int register)
        {
            // The register number is sent in current-culture integer form.
            var command = string.Join(" ", "SUBSCRIBE", register).Trim();
            return SendCommand(command);
        }

        private bool SendCommandWithExpectedStop(string command)
        {
            // True only while an earlier START or similar command is still awaiting STOPPED, which
            // means a test is running.
            var testWasRunning = _stopNotificationExpected;
            // This is set before sending, so a STOPPED reply that arrives while the queue is
            // polled raises MeasurementStopped instead of being queued.
            _stopNotificationExpected = true;
            if (SendCommand(command))
                return true;
            // A failed send also stops value streaming, which undoes what SendStartCommand set up;
            // a refused STOP or RECOMPUTE leaves a running test's streaming and stop tracking on.
            if (!testWasRunning)
            {
                // Both flags are reset only when no test was running, so a failed command cannot
                // cancel tracking of a running test.
                _computedValuesExpected = false;
                _stopNotificationExpected = false;
            }
            return false;
        }

        private bool SendCommandWithExpectedValues(string command, out double?[] values)
        {
            MessageQueue.FlushMessageQueue();

            if (!SendMessage(command))
            {
                values = new double?[0];
                return false;
            }

            var otherMessages = new List<string>();
            var notification = MessageQueue.AwaitNotificationMessage(otherMessages);
            // Only the first non-notification line is parsed; with no such line, ParseValues(null)
            // yields a one-element array holding null.
            values = ParseValues(otherMessages.FirstOrDefault());
            if (otherMessages.Count >= 2)
            {
                // Extra lines beyond the first are not values and are reported as discarded.
                foreach (var message in otherMessages.Skip(1))
                    MessageDiscarded?.Invoke(this, new MessageEventArgs(message));
            }
            return notification;
        }

        // The server base splits paths where a quote, a space and a quote meet, and strips the quotes.
        private static string Quote(string path) => "\"" + path + "\"";

        /// <summary>
        /// The result is true only when the send succeeds and OK arrives within TimeoutMs; ERROR,
        /// INVALID, UNKNOWN or a timeout give false.
        /// </summary>
        private bool SendCommand(string command)
        {
            MessageQueue.FlushMessageQueue();
            return SendMessage(command) && MessageQueue.AwaitNotificationMessage(null);
        }

        // Incoming message processing

        protected override void OnMessageReceived(object sender, MsgReceivedEventArgs<string> e)
        {
            // First check whether we're expecting the measurement session to stop.
            // In case possible other two-valued messages are received at the same time as the stop notification,
            // they shall take priority over it, and the additional check for ApiNotificationIdentifiers.AllPolledNotifications
            // guarantees that this would be the case when those message are not also two-valued identifiers.
            if (_stopNotificationExpected && e.Message.Trim() == ApiNotificationIdentifiers.StoppedNotification)
            {
                // The flags are cleared before the event, so a START issued from a
                // MeasurementStopped handler is not overwritten afterwards.
                _computedValuesExpected = false;
                _stopNotificationExpected = false;
                MeasurementStopped?.Invoke(this, EventArgs.Empty);
            }

            // Next check if we're expecting real-time values to be automatically computed and received.
            else if (_computedValuesExpected && !ApiNotificationIdentifiers.AllPolledNotifications.Contains(e.Message.Trim()))
            {
                // While an AUTO test streams, any other non-notification line, including query
                // replies, is consumed here as values rather than queued.
                var values = ParseValues(e.Message);
                ValuesComputed?.Invoke(this, new ValuesComputedEventArgs(values));
            }
            else
            {
                // Notifications, STOPPED when it is not expected, and all lines outside streaming
                // wait in the queue for AwaitNotificationMessage.
                MessageQueue.Enqueue(e.Message);
            }
        }

        /// <summary>
        /// This is set by SendStartCommand for AUTO mode and cleared on STOPPED or on a failed
        /// start.
        /// </summary>
        private bool _computedValuesExpected;
        /// <summary>
        /// This is true from sending START, RECOMPUTE or STOP until STOPPED arrives or the send
        /// fails with no test running.
        /// </summary>
        private bool _stopNotificationExpected;

        /// <summary>
        /// Text that is empty or whitespace gives a single null entry; otherwise there is one entry
        /// per delimited field.
        /// </summary>
        private double?[] ParseValues(string encodedValues)
        {
            // Unfortunately, we do not know the exact expected number of values until some time in the future,
            // so this has to be parsed separately every time. There is no way to retrieve that value in advance.
            if (string.IsNullOrWhiteSpace(encodedValues))
                return new double?[1];
            // StringSplitOptions.None keeps empty fields, so with a comma delimiter "1.5,,2" gives
            // three entries, and the middle one stays null.
            var encodedValueArray = encodedValues.Split(new[] {ValueDelimiter}, StringSplitOptions.None);
            var values = new double?[encodedValueArray.Length];

            for (var i = 0; i < values.Length; i++)
                if (double.TryParse(encodedValueArray[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                    values[i] = value;

            return values;
        }

        public string ValueDelimiter { get; }
        public event EventHandler MeasurementStopped;
        public event EventHandler<MessageEventArgs> MessageDiscarded;
        public event EventHandler<ValuesComputedEventArgs> ValuesComputed;

        #region IDisposable

        /// <summary>
        /// The queue's timer is disposed before the base class detaches and disposes the channel.
        /// </summary>
        public override void Dispose()
        {
            MessageQueue.Dispose();
            base.Dispose();
        }

        #endregion
    }
}
