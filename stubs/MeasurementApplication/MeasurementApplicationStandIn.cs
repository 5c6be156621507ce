// Stand-in for the measurement application, the host program that inherits the server base. It
// keeps a plain state (project, test, probes and their values, offset) and answers from it; it has
// no camera and holds no licence.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using InputOutputHelper;
using MercuryRtApiSdk;

namespace MeasurementApplication
{
    public class MeasurementApplicationStandIn : MercuryRtApiServerBase
    {
        private readonly object _stateLock = new object();
        private readonly List<string> _probes = new List<string>();
        private readonly Dictionary<string, double> _values = new Dictionary<string, double>();
        private string _projectPath;
        private bool _testRunning;
        private bool _autoMode;
        private double _offset;
        private double?[] _lastSent;
        private Timer _autoTimer;

        public MeasurementApplicationStandIn(bool comNotTcp)
            : base(comNotTcp)
        {
        }

        /// <summary>
        /// False: the stand-in holds no licence. Only a test's own call sets it.
        /// </summary>
        public bool Licensed { get; set; }

        /// <summary>
        /// Each On...Command call, with the arguments that the server base parsed.
        /// </summary>
        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();

        protected override OutputFormatParameters OutputFormat { get; } = new OutputFormatParameters();

        protected override bool CheckCommandValidity(string command, ApiCommandInvalidityConditions conditions)
        {
            lock (_stateLock)
            {
                return !(Holds(conditions, ApiCommandInvalidityConditions.NotSupportedByLicense, !Licensed)
                    || Holds(conditions, ApiCommandInvalidityConditions.ProjectClosed, _projectPath == null)
                    || Holds(conditions, ApiCommandInvalidityConditions.TestRunning, _testRunning)
                    || Holds(conditions, ApiCommandInvalidityConditions.TestNotRunning, !_testRunning)
                    || Holds(conditions, ApiCommandInvalidityConditions.AutoFeedback, _testRunning && _autoMode));
            }
        }

        private static bool Holds(ApiCommandInvalidityConditions conditions, ApiCommandInvalidityConditions condition, bool refused)
        {
            return (conditions & condition) != 0 && refused;
        }

        protected override void OnUnknownCommand(string command)
        {
            Record(nameof(OnUnknownCommand), command);
        }

        protected override string[] OnListProjectsCommand(string path)
        {
            Record(nameof(OnListProjectsCommand), path);
            var folder = Resolve(path);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(file => file).ToArray() : null;
        }

        protected override bool OnCreateProjectCommand(double fps, string imageDirPath, string projectPath)
        {
            Record(nameof(OnCreateProjectCommand), fps, imageDirPath, projectPath);
            return Directory.Exists(imageDirPath)
                && TryWrite(projectPath, string.Format(CultureInfo.InvariantCulture, "fps={0}\nimages={1}\n", fps, imageDirPath));
        }

        protected override bool OnLoadCommand(string path)
        {
            Record(nameof(OnLoadCommand), path);
            var file = Resolve(path);
            if (!File.Exists(file))
                return false;
            lock (_stateLock)
                _projectPath = Path.GetFullPath(file);
            return true;
        }

        protected override bool OnLoadCalibrationCommand(int? sceneId, params string[] calibrationFilePaths)
        {
            Record(nameof(OnLoadCalibrationCommand), new object[] { sceneId }.Concat(calibrationFilePaths).ToArray());
            return calibrationFilePaths.Length > 0 && calibrationFilePaths.All(File.Exists);
        }

        protected override bool OnLoadThermalCalCommand(int? sceneId, string path)
        {
            Record(nameof(OnLoadThermalCalCommand), sceneId, path);
            return File.Exists(path);
        }

        protected override bool OnLoadCoords(string csvFilePath)
        {
            Record(nameof(OnLoadCoords), csvFilePath);
            return ReadProbes(csvFilePath, line => line.Split(',')[0].Trim());
        }

        protected override bool OnImportProbesCommand(string path)
        {
            Record(nameof(OnImportProbesCommand), path);
            return ReadProbes(path, line => line.Trim());
        }

        protected override bool OnStartCommand(string mode)
        {
            Record(nameof(OnStartCommand), mode);
            if (mode != StartCommandModeIdentifiers.AutoMode && mode != StartCommandModeIdentifiers.ManualMode)
                return false;
            lock (_stateLock)
            {
                _testRunning = true;
                _autoMode = mode == StartCommandModeIdentifiers.AutoMode;
                if (_autoMode)
                    _autoTimer = new Timer(_ => SendValuesWhileRunning(), null, 200, 200);
            }
            return true;
        }

        protected override bool OnStopCommand()
        {
            Record(nameof(OnStopCommand));
            lock (_stateLock)
            {
                _testRunning = false;
                _autoTimer?.Dispose();
                _autoTimer = null;
                SendMessage(ApiNotificationIdentifiers.StoppedNotification);
            }
            return true;
        }

        protected override bool OnRecomputeCommand()
        {
            Record(nameof(OnRecomputeCommand));
            lock (_stateLock)
            {
                SendValues(_lastSent = CurrentValues());
                SendMessage(ApiNotificationIdentifiers.StoppedNotification);
            }
            return true;
        }

        protected override double?[] OnGetValsCommand()
        {
            Record(nameof(OnGetValsCommand));
            lock (_stateLock)
                return _lastSent = CurrentValues();
        }

        protected override double?[] OnGetLastCommand()
        {
            Record(nameof(OnGetLastCommand));
            lock (_stateLock)
                return _lastSent;
        }

        protected override bool OnGetImageCommand(int? sceneOrCameraId, int? cameraId, string path)
        {
            Record(nameof(OnGetImageCommand), sceneOrCameraId, cameraId, path);
            return TryWrite(path, string.Empty);
        }

        protected override bool OnGetVideoCommand(int? sceneOrCameraId, int? cameraId, string path)
        {
            Record(nameof(OnGetVideoCommand), sceneOrCameraId, cameraId, path);
            return TryWrite(path, string.Empty);
        }

        protected override bool OnExportCommand(string path)
        {
            Record(nameof(OnExportCommand), path);
            lock (_stateLock)
                return TryWrite(path, new OutputDataFormatter(OutputFormat).Format(CurrentValues(), true));
        }

        protected override bool OnDetectCommand()
        {
            Record(nameof(OnDetectCommand));
            return true;
        }

        protected override bool OnClearCommand()
        {
            Record(nameof(OnClearCommand));
            lock (_stateLock)
            {
                _probes.Clear();
                _values.Clear();
            }
            return true;
        }

        protected override bool OnResetProbesCommand()
        {
            Record(nameof(OnResetProbesCommand));
            lock (_stateLock)
                _values.Clear();
            return true;
        }

        protected override bool OnSetLengthCommand(int? sceneId, double? value, string probeId = "")
        {
            Record(nameof(OnSetLengthCommand), sceneId, value, probeId);
            return SetProbeValue(value, probeId);
        }

        protected override bool OnSetTotalLengthCommand(int? sceneId, double? value, string probeId = "")
        {
            Record(nameof(OnSetTotalLengthCommand), sceneId, value, probeId);
            return SetProbeValue(value, probeId);
        }

        protected override bool OnSetWidthCommand(int? sceneId, double? value, string probeId = "")
        {
            Record(nameof(OnSetWidthCommand), sceneId, value, probeId);
            return SetProbeValue(value, probeId);
        }

        protected override bool OnSetShadingCommand()
        {
            Record(nameof(OnSetShadingCommand));
            return true;
        }

        protected override bool OnSetOffsetCommand(double? value)
        {
            Record(nameof(OnSetOffsetCommand), value);
            if (!value.HasValue)
                return false;
            lock (_stateLock)
                _offset = value.Value;
            return true;
        }

        protected override bool OnSetImageParametersCommand(int? sceneOrCameraId, int? cameraId, string command, int? set)
        {
            Record(nameof(OnSetImageParametersCommand), sceneOrCameraId, cameraId, command, set);
            return command.Length > 0 && set.HasValue;
        }

        protected override bool OnSetCameraParametersCommand(int? sceneOrCameraId, int? cameraId, string command, decimal? value)
        {
            Record(nameof(OnSetCameraParametersCommand), sceneOrCameraId, cameraId, command, value);
            return command.Length > 0 && value.HasValue;
        }

        protected override bool OnCalibrationCommand(int? sceneOrCameraId, int? cameraId, string command, string value)
        {
            Record(nameof(OnCalibrationCommand), sceneOrCameraId, cameraId, command, value);
            return command.Length > 0 && value.Length > 0;
        }

        protected override bool OnSubscribeCommand(int? register)
        {
            Record(nameof(OnSubscribeCommand), register);
            return register.HasValue;
        }

        protected override string[] OnGetInfoCommand()
        {
            Record(nameof(OnGetInfoCommand));
            lock (_stateLock)
                return new[] { "Project: " + (_projectPath ?? "none"), "Probes: " + string.Join(", ", _probes) };
        }

        protected override string[] OnGetMobileInfoCommand()
        {
            Record(nameof(OnGetMobileInfoCommand));
            lock (_stateLock)
                return _probes.Zip(CurrentValues(), (probe, value) => probe + " " + Convert.ToString(value, CultureInfo.InvariantCulture)).ToArray();
        }

        private void SendValuesWhileRunning()
        {
            lock (_stateLock)
            {
                if (_testRunning)
                    SendValues(_lastSent = CurrentValues());
            }
        }

        // Each probe's value plus the offset, null for a probe with no value; called under the lock.
        private double?[] CurrentValues()
        {
            return _probes.Select(probe => _values.TryGetValue(probe, out var value) ? value + _offset : (double?)null).ToArray();
        }

        private bool SetProbeValue(double? value, string probeId)
        {
            lock (_stateLock)
            {
                if (!value.HasValue || (probeId.Length > 0 && !_probes.Contains(probeId)))
                    return false;
                foreach (var probe in probeId.Length > 0 ? new List<string> { probeId } : _probes)
                    _values[probe] = value.Value;
                return true;
            }
        }

        private bool ReadProbes(string path, Func<string, string> probeOfLine)
        {
            if (!File.Exists(path))
                return false;
            lock (_stateLock)
            {
                _probes.Clear();
                _values.Clear();
                _probes.AddRange(File.ReadAllLines(path).Where(line => line.Trim().Length > 0).Select(probeOfLine));
            }
            return true;
        }

        // A path that is not rooted is taken from the loaded project's folder.
        private string Resolve(string path)
        {
            lock (_stateLock)
                return Path.IsPathRooted(path) || _projectPath == null ? path : Path.Combine(Path.GetDirectoryName(_projectPath), path);
        }

        private static bool TryWrite(string path, string contents)
        {
            try
            {
                File.WriteAllText(path, contents);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }

        private void Record(string method, params object[] arguments)
        {
            var call = method + "(" + string.Join(", ", arguments.Select(argument => Convert.ToString(argument, CultureInfo.InvariantCulture))) + ")";
            Calls.Enqueue(call);
            Console.WriteLine(call);
        }
    }
}
