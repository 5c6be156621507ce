using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using InputOutputHelper;

namespace MercuryRtApiSdk {
  /// <summary>
  /// Represents client-server pair via COM port or network stream supporting the basic MERCURY RT API commands.
  /// </summary>
  /// <remarks>To add support for a new basic command or override a default command behavior, inherit from this class and implement a set of «On...Command» methods as needed.
  /// Also implement the appropriate logic in «CheckCommandValidity» method.</remarks>
  public abstract class MercuryRtApiServerBase : ClientServerBase {
    /// <summary>
    /// Each member is a distinct bit, so a command lists every state that makes it invalid by
    /// combining members with |. The combined mask is passed to CheckCommandValidity, which decides
    /// whether the command may run.
    /// </summary>
    [Flags]
    protected enum ApiCommandInvalidityConditions {
      None = 0x00,
      ProjectClosed = 0x01,
      ProjectEmpty = 0x02,
      OfflineProject = 0x04,
      CalibrationProject = 0x08,
      NullCameraProject = 0x10,
      TestRunning = 0x20,
      TestNotRunning = 0x40,
      AutoFeedback = 0x80,
      PlaybackRunning = 0x100,
      RunIsNotAllowed = 0x200,
      RecomputeIsNotAllowed = 0x400,
      NotSupportedByLicense = 0x800,
      NotSupportedByProgramType = 0x1000
    }

    protected MercuryRtApiServerBase(bool comNotTcp)
      : base(comNotTcp, true) {}

    /// <summary>
    /// Returns output format parameters to use with the formatter.
    /// </summary>
    protected abstract OutputFormatParameters OutputFormat { get; }

    /// <summary>
    /// Checks whether sending a command is allowed by command-specific conditions.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="conditions">The current conditions.</param>
    /// <returns>True if the command could be sent; otherwise, false.</returns>
    protected abstract bool CheckCommandValidity(string command, ApiCommandInvalidityConditions conditions);

    /// <summary>
    /// This method could be overidden by the inherited method to specify a custom handler of received messages.
    /// </summary>
    /// <param name="sender">The origin of the event.</param>
    /// <param name="e">The MsgReceivedEventArgs instance containing the event data.</param>
    protected override void OnMessageReceived(object sender, MsgReceivedEventArgs<string> e) {
      // Split with no arguments splits on any whitespace and keeps empty entries for repeated
      // spaces. An empty message still yields one empty item, so the first element always exists
      // and falls through to UNKNOWN. Command names match case-sensitively.
      var commandItems = e.Message.Trim().Split();

      var command = commandItems[0];
      var arguments = commandItems.Skip(1).ToArray();

      switch (command) {
        case "LISTPROJECTS":
          ProcessListProjectsCommand(arguments);
          break;
        case "CREATEPROJECT":
          ProcessCreateProjectCommand(arguments);
          break;
        case "LOAD":
          ProcessLoadCommand(arguments);
          break;
        case "LOADCALIBRATION":
          ProcessLoadCalibrationCommand(arguments);
          break;
        case "LOADTHERMALCAL":
          ProcessLoadThermalCalCommand(arguments);
          break;
        case "LOADCOORDS":
          ProcessLoadCoordsCommand(arguments);
          break;
        case "START":
          ProcessStartCommand(arguments);
          break;
        case "RECOMPUTE":
          ProcessRecomputeCommand();
          break;
        case "STOP":
          ProcessStopCommand();
          break;
        case "GETVALS":
          ProcessGetValsCommand();
          break;
        case "GETLAST":
          ProcessGetLastCommand();
          break;
        case "GETIMAGE":
          ProcessGetImageCommand(arguments);
          break;
        case "GETVIDEO":
          ProcessGetVideoCommand(arguments);
          break;
        case "EXPORT":
          ProcessExportCommand(arguments);
          break;
        case "DETECT":
          ProcessDetectCommand();
          break;
        case "CLEAR":
          ProcessClearCommand();
          break;
        case "RESETPROBES":
          ProcessResetProbesCommand();
          break;
        case "SETLENGTH":
          ProcessSetLengthCommand(arguments);
          break;
        case "SETTOTALLENGTH":
          ProcessSetTotalLengthCommand(arguments);
          break;
        case "SETWIDTH":
          ProcessSetWidthCommand(arguments);
          break;
        case "SETOFFSET":
          ProcessSetOffsetCommand(arguments);
          break;
        case "SETSHADING":
          ProcessSetShadingCommand();
          break;
        case "IMPORTPROBES":
          ProcessImportProbesCommand(arguments);
          break;
        case "SETIMAGEPARAMETERS":
          ProcessSetImageParametersCommand(arguments);
          break;
        case "SETCAMERAPARAMETERS":
          ProcessSetCameraParametersCommand(arguments);
          break;
        case "GETINFO":
          ProcessGetInfoCommand();
          break;
        case "GETMOBILEINFO":
          ProcessGetMobileInfoCommand();
          break;
        case "CALIBRATION":
          ProcessCalibrationCommand(arguments);
          break;
        case "SUBSCRIBE":
          ProcessSubscribeCommand(arguments);
          break;
        // The hook runs before the UNKNOWN reply is sent.
        default:
          OnUnknownCommand(command);
          SendMessage("UNKNOWN");
          break;
      }
    }

    private void ProcessListProjectsCommand(IReadOnlyCollection<string> arguments) {
      string path = GetPathIfAny(arguments);

      // Only a rooted path leaves ProjectClosed out of the conditions. An empty or relative path
      // includes it, since Path.IsPathRooted is false for an empty string.
      ApiCommandInvalidityConditions conditions = Path.IsPathRooted(path) ? ApiCommandInvalidityConditions.None : ApiCommandInvalidityConditions.ProjectClosed;

      if (!CheckCommandValidity("LISTPROJECTS", conditions)) {
        SendMessage("INVALID");
        return;
      }

      string[] projectPaths = OnListProjectsCommand(path);

      if (projectPaths == null) {
        SendMessage("ERROR");
        return;
      }

      // If any line of the list fails to send, the method stops without OK or ERROR, and the
      // client is left with a partial list and no final reply.
      if (!SendProjectList(projectPaths))
        return;

      SendMessage("OK");
    }

    private void ProcessCreateProjectCommand(IReadOnlyList<string> arguments) {
      double? fps = GetValueIfAny(arguments, 0);
      string[] paths = GetAllPathsIfAny(arguments, 1);

      // The frame rate and exactly two paths are checked before the validity check. A malformed
      // CREATEPROJECT therefore gets ERROR even in a state where it would otherwise get INVALID.
      if (fps == null || paths.Length != 2) {
        SendMessage("ERROR");
        return;
      }

      ProcessSimpleCommand("CREATEPROJECT", ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.NotSupportedByProgramType, () => OnCreateProjectCommand(fps.Value, paths[0], paths[1]));
    }

    private void ProcessLoadCommand(IReadOnlyCollection<string> arguments) {
      string path = GetPathIfAny(arguments);

      ApiCommandInvalidityConditions conditions = ApiCommandInvalidityConditions.TestRunning;

      // As in LISTPROJECTS, an empty or relative path also adds ProjectClosed to the conditions.
      if (!Path.IsPathRooted(path)) {
        conditions = conditions | ApiCommandInvalidityConditions.ProjectClosed;
      }

      ProcessSimpleCommand("LOAD", conditions, () => OnLoadCommand(path));
    }

    private void ProcessLoadCalibrationCommand(string[] arguments) {
      // A scene ID is taken only when something follows it. Arguments 1 "a.cal" "b.cal" give scene
      // 1 and two paths, while a lone 2 is no ID and becomes the path "2".
      int? sceneId = GetNotLastIdIfAny(arguments, 0);
      int pathStartIndex = sceneId.HasValue ? 1 : 0;
      var calibrationPaths = GetAllPathsIfAny(arguments, pathStartIndex);

      ProcessSimpleCommand("LOADCALIBRATION", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.PlaybackRunning | ApiCommandInvalidityConditions.NotSupportedByProgramType, () => OnLoadCalibrationCommand(sceneId, calibrationPaths));
    }

    private void ProcessLoadThermalCalCommand(string[] arguments) {
      int? sceneId = GetNotLastIdIfAny(arguments, 0);
      int pathStartIndex = sceneId.HasValue ? 1 : 0;
      var path = GetPathIfAny(arguments, pathStartIndex);

      ProcessSimpleCommand("LOADTHERMALCAL", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.PlaybackRunning | ApiCommandInvalidityConditions.NotSupportedByProgramType, () => OnLoadThermalCalCommand(sceneId, path));
    }

    private void ProcessLoadCoordsCommand(string[] arguments) {
      string path = GetPathIfAny(arguments);
      ProcessSimpleCommand("LOADCOORDS", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.PlaybackRunning | ApiCommandInvalidityConditions.NotSupportedByProgramType, () => OnLoadCoords(path));
    }

    private void ProcessStartCommand(IReadOnlyList<string> arguments) {
      // Only the first argument is the mode and any further ones are ignored. An empty string
      // stands for no mode.
      string mode = arguments.Count > 0 ? arguments[0] : string.Empty;
      ProcessSimpleCommand("START", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.PlaybackRunning | ApiCommandInvalidityConditions.RunIsNotAllowed | ApiCommandInvalidityConditions.NotSupportedByLicense, () => OnStartCommand(mode));
    }

    private void ProcessRecomputeCommand() {
      ProcessSimpleCommand("RECOMPUTE", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.PlaybackRunning | ApiCommandInvalidityConditions.RecomputeIsNotAllowed | ApiCommandInvalidityConditions.NotSupportedByLicense, OnRecomputeCommand);
    }

    private void ProcessStopCommand() {
      ApiCommandInvalidityConditions conditions = ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.TestNotRunning;

      ProcessSimpleCommand("STOP", conditions, OnStopCommand);
    }

    /// <summary>
    /// GETVALS and GETLAST do not go through ProcessSimpleCommand because data lines must be sent
    /// before OK. Both add AutoFeedback to the usual running-test conditions.
    /// </summary>
    private void ProcessGetValsCommand() {
      var conditions = ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.TestNotRunning | ApiCommandInvalidityConditions.AutoFeedback;

      if (!CheckCommandValidity("GETVALS", conditions)) {
        SendMessage("INVALID");
        return;
      }

      double?[] values = OnGetValsCommand();

      if (values == null) {
        SendMessage("ERROR");
        return;
      }

      // A failed send ends the reply without OK or ERROR.
      if (!SendValues(values))
        return;

      SendMessage("OK");
    }

    private void ProcessGetLastCommand() {
      var conditions = ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.TestNotRunning | ApiCommandInvalidityConditions.AutoFeedback;

      if (!CheckCommandValidity("GETLAST", conditions)) {
        SendMessage("INVALID");
        return;
      }

      double?[] values = OnGetLastCommand();

      if (values == null) {
        SendMessage("ERROR");
        return;
      }

      if (!SendValues(values))
        return;

      SendMessage("OK");
    }

    private void ProcessGetImageCommand(IReadOnlyList<string> arguments) {
      int? sceneOrCameraId;
      int? cameraId;
      int unprocessedArgumentIndex;
      GetSceneAndCameraIdsIfAny(arguments, out sceneOrCameraId, out cameraId, out unprocessedArgumentIndex);
      string path = GetPathIfAny(arguments, unprocessedArgumentIndex);

      ProcessSimpleCommand("GETIMAGE", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject, () => OnGetImageCommand(sceneOrCameraId, cameraId, path));
    }

    private void ProcessGetVideoCommand(IReadOnlyList<string> arguments) {
      int? sceneOrCameraId;
      int? cameraId;
      int unprocessedArgumentIndex;
      GetSceneAndCameraIdsIfAny(arguments, out sceneOrCameraId, out cameraId, out unprocessedArgumentIndex);
      string path = GetPathIfAny(arguments, unprocessedArgumentIndex);
      ProcessSimpleCommand("GETVIDEO", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.ProjectEmpty | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.PlaybackRunning, () => OnGetVideoCommand(sceneOrCameraId, cameraId, path));
    }

    private void ProcessExportCommand(IReadOnlyCollection<string> arguments) {
      string path = GetPathIfAny(arguments);
      ProcessSimpleCommand("EXPORT", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.ProjectEmpty | ApiCommandInvalidityConditions.TestRunning, () => OnExportCommand(path));
    }

    private void ProcessDetectCommand() {
      ProcessSimpleCommand("DETECT", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.CalibrationProject | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.NotSupportedByLicense, OnDetectCommand);
    }

    private void ProcessClearCommand() {
      ProcessSimpleCommand("CLEAR", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.CalibrationProject | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.NotSupportedByLicense, OnClearCommand);
    }

    private void ProcessResetProbesCommand() {
      ProcessSimpleCommand("RESETPROBES", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning, OnResetProbesCommand);
    }

    private void ProcessSetLengthCommand(IReadOnlyList<string> arguments) {
      int? sceneId;
      double? value;
      string probeId;
      GetSceneValueProbeIfAny(arguments, out sceneId, out value, out probeId);

      ProcessSimpleCommand("SETLENGTH", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning, () => OnSetLengthCommand(sceneId, value, probeId));
    }

    private void ProcessSetTotalLengthCommand(IReadOnlyList<string> arguments) {
      int? sceneId;
      double? value;
      string probeId;
      GetSceneValueProbeIfAny(arguments, out sceneId, out value, out probeId);

      ProcessSimpleCommand("SETTOTALLENGTH", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning, () => OnSetTotalLengthCommand(sceneId, value, probeId));
    }

    private void ProcessSetWidthCommand(IReadOnlyList<string> arguments) {
      int? sceneId;
      double? value;
      string probeId;
      GetSceneValueProbeIfAny(arguments, out sceneId, out value, out probeId);

      ProcessSimpleCommand("SETWIDTH", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning, () => OnSetWidthCommand(sceneId, value, probeId));
    }

    private void ProcessSetOffsetCommand(IReadOnlyList<string> arguments) {
      // A missing or non-numeric offset reaches the handler as null.
      double? offset = GetValueIfAny(arguments, 0);

      ProcessSimpleCommand("SETOFFSET", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning, () => OnSetOffsetCommand(offset));
    }

    private void ProcessSetShadingCommand() {
      ProcessSimpleCommand("SETSHADING", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.OfflineProject | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning, OnSetShadingCommand);
    }

    private void ProcessImportProbesCommand(IReadOnlyCollection<string> arguments) {
      string path = GetPathIfAny(arguments);

      ProcessSimpleCommand("IMPORTPROBES", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.CalibrationProject | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.NotSupportedByProgramType, () => OnImportProbesCommand(path));
    }

    private void ProcessSetImageParametersCommand(IReadOnlyList<string> arguments) {
      int? sceneOrCameraId;
      int? cameraId;
      int argumentIndex;
      GetSceneAndCameraIdsIfAny(arguments, out sceneOrCameraId, out cameraId, out argumentIndex);
      string command;
      int? set;
      GetImageParameters(arguments, out command, out set, argumentIndex);

      ProcessSimpleCommand("SETIMAGEPARAMETERS", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.OfflineProject | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.NotSupportedByLicense, () => OnSetImageParametersCommand(sceneOrCameraId, cameraId, command, set));
    }

    private void ProcessSetCameraParametersCommand(IReadOnlyList<string> arguments) {
      int? sceneOrCameraId;
      int? cameraId;
      int argumentIndex;
      GetSceneAndCameraIdsIfAny(arguments, out sceneOrCameraId, out cameraId, out argumentIndex);
      string command;
      decimal? value;
      GetCameraParameters(arguments, out command, out value, argumentIndex);

      ProcessSimpleCommand("SETCAMERAPARAMETERS", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.OfflineProject | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.NotSupportedByLicense, () => OnSetCameraParametersCommand(sceneOrCameraId, cameraId, command, value));
    }

    /// <summary>
    /// The condition mask is empty, but CheckCommandValidity still decides whether GETINFO is
    /// answered.
    /// </summary>
    private void ProcessGetInfoCommand() {
      if (!CheckCommandValidity("GETINFO", ApiCommandInvalidityConditions.None)) {
        SendMessage("INVALID");
        return;
      }

      string[] infoList = OnGetInfoCommand();

      if (infoList == null) {
        SendMessage("ERROR");
        return;
      }

      if (!SendInfoList(infoList))
        return;

      SendMessage("OK");
    }

    private void ProcessGetMobileInfoCommand() {
      if (!CheckCommandValidity("GETMOBILEINFO", ApiCommandInvalidityConditions.NotSupportedByLicense)) {
        SendMessage("INVALID");
        return;
      }

      string[] infoList = OnGetMobileInfoCommand();

      if (infoList == null) {
        SendMessage("ERROR");
        return;
      }

      if (!SendInfoList(infoList))
        return;

      SendMessage("OK");
    }

    private void ProcessCalibrationCommand(IReadOnlyList<string> arguments) {
      int? sceneOrCameraId;
      int? cameraId;
      int unprocessedArgumentIndex;
      GetSceneAndCameraIdsIfAny(arguments, out sceneOrCameraId, out cameraId, out unprocessedArgumentIndex);
      string command;
      string value;
      GetCalibrationParameters(arguments, out command, out value, unprocessedArgumentIndex);

      ProcessSimpleCommand("CALIBRATION", ApiCommandInvalidityConditions.ProjectClosed | ApiCommandInvalidityConditions.OfflineProject | ApiCommandInvalidityConditions.NullCameraProject | ApiCommandInvalidityConditions.TestRunning | ApiCommandInvalidityConditions.NotSupportedByLicense, () => OnCalibrationCommand(sceneOrCameraId, cameraId, command, value));
    }

    private void ProcessSubscribeCommand(IReadOnlyList<string> arguments) {
      // The register may be the only argument. Any extra arguments are ignored, and a missing or
      // non-integer register is passed on as null.
      int? register = GetLastIdIfAny(arguments, 0);

      ProcessSimpleCommand("SUBSCRIBE", ApiCommandInvalidityConditions.ProjectClosed, () => OnSubscribeCommand(register));
    }

    /// <summary>
    /// Sends exactly one reply. INVALID goes out when the state check fails, and the handler is
    /// then never called. Otherwise the reply is ERROR or OK according to the handler's result.
    /// Arguments are already parsed, so unreadable values reach the handler as null or empty rather
    /// than being rejected here.
    /// </summary>
    private void ProcessSimpleCommand(string command, ApiCommandInvalidityConditions conditions, Func<bool> implementingMethod) {
      if (!CheckCommandValidity(command, conditions)) {
        SendMessage("INVALID");
        return;
      }

      if (!implementingMethod())
        SendMessage("ERROR");
      else
        SendMessage("OK");
    }

    /// <summary>
    /// Implement this method in inherited class to define an action to perform when UNKNOWN command is received.
    /// </summary>
    /// <param name="command">The received command.</param>
    protected abstract void OnUnknownCommand(string command);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when LISTPROJECTS command is received.
    /// </summary>
    /// <param name="path">The path to list the projects in.</param>
    /// <returns>List of project paths in the specified folder.</returns>
    protected abstract string[] OnListProjectsCommand(string path);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when CREATEPROJECT command is received.
    /// </summary>
    /// <param name="fps">Frame rate.</param>
    /// <param name="imageDirPath">Input directory path.</param>
    /// <param name="projectPath">Project file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnCreateProjectCommand(double fps, string imageDirPath, string projectPath);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when LOAD command is received.
    /// </summary>
    /// <param name="path">Project path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnLoadCommand(string path);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when LOADCALIBRATION command is received.
    /// </summary>
    /// <param name="sceneId">Scene ID.</param>
    /// <param name="calibrationFilePaths">Calibration file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnLoadCalibrationCommand(int? sceneId, params string[] calibrationFilePaths);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when LOADTHERMALCAL command is received.
    /// </summary>
    /// <param name="sceneId">Scene ID.</param>
    /// <param name="path">Calibration file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnLoadThermalCalCommand(int? sceneId, string path);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when LOADCOORDS command is received.
    /// </summary>
    /// <param name="csvFilePath">Input file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnLoadCoords(string csvFilePath);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when START command is received.
    /// </summary>
    /// <param name="mode">Test start mode.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnStartCommand(string mode);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when RECOMPUTE command is received.
    /// </summary>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnRecomputeCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when STOP command is received.
    /// </summary>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnStopCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when GETVALS command is received.
    /// </summary>
    /// <returns>Array containing the last computed values in order of installed probes or null if anything went wrong.</returns>
    protected abstract double?[] OnGetValsCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when GETLAST command is received.
    /// </summary>
    /// <returns>Array containing the last locally computed results stored in memory or null if anything went wrong.</returns>
    protected abstract double?[] OnGetLastCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when GETIMAGE command is received.
    /// </summary>
    /// <param name="sceneOrCameraId">Scene ID or camera ID.</param>
    /// <param name="cameraId">Camera ID.</param>
    /// <param name="path">Image file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnGetImageCommand(int? sceneOrCameraId, int? cameraId, string path);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when GETVIDEO command is received.
    /// </summary>
    /// <param name="sceneOrCameraId">Scene ID or camera ID.</param>
    /// <param name="cameraId">Camera ID.</param>
    /// <param name="path">Video file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnGetVideoCommand(int? sceneOrCameraId, int? cameraId, string path);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when EXPORT command is received.
    /// </summary>
    /// <param name="path">Output file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnExportCommand(string path);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when DETECT command is received.
    /// </summary>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnDetectCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when CLEAR command is received.
    /// </summary>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnClearCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when RESETPROBES command is received.
    /// </summary>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnResetProbesCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SETLENGTH command is received.
    /// </summary>
    /// <param name="sceneId">Scene ID.</param>
    /// <param name="value">Target length.</param>
    /// <param name="probeId">Probe name.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSetLengthCommand(int? sceneId, double? value, string probeId = "");

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SETTOTALLENGTH command is received.
    /// </summary>
    /// <param name="sceneId">Scene ID.</param>
    /// <param name="value">Target total length.</param>
    /// <param name="probeId">Probe name.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSetTotalLengthCommand(int? sceneId, double? value, string probeId = "");

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SETWIDTH command is received.
    /// </summary>
    /// <param name="sceneId">Scene ID.</param>
    /// <param name="value">Target width.</param>
    /// <param name="probeId">Probe name.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSetWidthCommand(int? sceneId, double? value, string probeId = "");

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SETSHADING command is received.
    /// </summary>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSetShadingCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SETOFFSET command is received.
    /// </summary>
    /// <param name="value">Target offset.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSetOffsetCommand(double? value);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when IMPORTPROBES command is received.
    /// </summary>
    /// <param name="path">Input file path.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnImportProbesCommand(string path);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SETIMAGEPARAMETERS command is received.
    /// </summary>
    /// <param name="sceneOrCameraId">Scene ID.</param>
    /// <param name="cameraId">Camera ID.</param>
    /// <param name="command">Command.</param>
    /// <param name="set">Value to set.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSetImageParametersCommand(int? sceneOrCameraId, int? cameraId, string command, int? set);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SETCAMERAPARAMETERS command is received.
    /// </summary>
    /// <param name="sceneOrCameraId">Scene ID.</param>
    /// <param name="cameraId">Camera ID.</param>
    /// <param name="command">Command.</param>
    /// <param name="value">Target value.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSetCameraParametersCommand(int? sceneOrCameraId, int? cameraId, string command, decimal? value);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when GETINFO command is received.
    /// </summary>
    /// <returns>List of strings containing description of cameras installed in the configuration or null if anything went wrong.</returns>
    protected abstract string[] OnGetInfoCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when GETMOBILEINFO command is received.
    /// </summary>
    /// <returns>List of strings containing current values probes already calculated or empty string if not.</returns>
    protected abstract string[] OnGetMobileInfoCommand();

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when CALIBRATION command is received.
    /// </summary>
    /// <param name="sceneOrCameraId">Scene ID.</param>
    /// <param name="cameraId">Camera ID.</param>
    /// <param name="command">Command.</param>
    /// <param name="value">Target value.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnCalibrationCommand(int? sceneOrCameraId, int? cameraId, string command, string value);

    /// <summary>
    /// Implement this method in inherited class to add an action to perform when SUBSCRIBE command is received.
    /// </summary>
    /// <param name="register">The unique number identifying the set of values to return.</param>
    /// <returns>True on success, otherwise false.</returns>
    protected abstract bool OnSubscribeCommand(int? register);

    internal static string GetPathIfAny(IReadOnlyCollection<string> commandArguments, int pathStartIndex = 0) {
      if (pathStartIndex >= commandArguments.Count)
        return string.Empty;

      // Splitting the message breaks a path with spaces into several arguments, and joining them
      // with single spaces restores it. Runs of spaces left empty arguments, and each of those
      // adds its space back. Every double quote becomes a space before trimming, so "C:\My
      // Projects" with its quotes yields C:\My Projects. Tabs in the original message come back as
      // spaces.
      return string.Concat(commandArguments.Skip(pathStartIndex).Select(item => item + " ")).Replace('"', ' ').Trim();
    }

    internal static string[] GetAllPathsIfAny(IReadOnlyCollection<string> commandArguments, int pathStartIndex = 0) {
      if (pathStartIndex >= commandArguments.Count)
        return new string[0];

      // Paths must each be quoted and separated by exactly one space, because the joined text is
      // split on the quote-space-quote sequence. From index 1, the arguments 25, "C:\in, dir",
      // "C:\p.prj" join and split into C:\in dir and C:\p.prj. An unquoted path comes back as a
      // single entry, spaces included.
      return string.Concat(commandArguments.Skip(pathStartIndex).Select(item => item + " ")).Split(new[] { "\" \"" }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Replace('"', ' ').Trim()).ToArray();
    }

    /// <summary>
    /// The first ID may be a scene or a camera, and a second ID is taken only if another argument
    /// follows it too. "1 2 out.png" gives 1, 2 and index 2. "1 out.png" gives 1, null and index 1.
    /// "1 2" also gives 1, null and index 1, leaving "2" as the remainder.
    /// </summary>
    private static void GetSceneAndCameraIdsIfAny(IReadOnlyList<string> commandArguments, out int? sceneOrCameraId, out int? cameraId, out int unprocessedArgumentIndex) {
      cameraId = null;
      unprocessedArgumentIndex = 0;
      sceneOrCameraId = GetNotLastIdIfAny(commandArguments, unprocessedArgumentIndex);

      if (sceneOrCameraId == null)
        return;

      ++unprocessedArgumentIndex;

      cameraId = GetNotLastIdIfAny(commandArguments, unprocessedArgumentIndex);

      if (cameraId != null)
        ++unprocessedArgumentIndex;
    }

    /// <summary>
    /// Takes an argument as an ID only when at least one more argument follows it, so a trailing
    /// number is left for the path or value that the command expects last. "GETIMAGE 3" therefore
    /// has no ID and the path "3".
    /// </summary>
    private static int? GetNotLastIdIfAny(IReadOnlyList<string> commandArguments, int argumentIndex) {
      if (argumentIndex + 1 >= commandArguments.Count)
        return null;

      int result;
      return int.TryParse(commandArguments[argumentIndex], NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? (int?) result : null;
    }

    /// <summary>
    /// Unlike GetNotLastIdIfAny, the argument may be the last one. Returns null when it is absent
    /// or not an integer.
    /// </summary>
    private static int? GetLastIdIfAny(IReadOnlyList<string> commandArguments, int argumentIndex) {
      if (argumentIndex >= commandArguments.Count)
        return null;

      int result;
      return int.TryParse(commandArguments[argumentIndex], NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? (int?)result : null;
    }

    private static decimal? GetLastValueIfAny(IReadOnlyList<string> commandArguments, int argumentIndex) {
      if (argumentIndex >= commandArguments.Count)
        return null;

      decimal result;
      return decimal.TryParse(commandArguments[argumentIndex], NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? (decimal?) result : null;
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture takes a period as the decimal point and a comma
    /// as a group separator, so "1,5" reads as 15, not 1.5.
    /// </summary>
    private static double? GetValueIfAny(IReadOnlyList<string> commandArguments, int argumentIndex) {
      if (argumentIndex >= commandArguments.Count)
        return null;

      double result;
      return double.TryParse(commandArguments[argumentIndex], NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? (double?)result : null;
    }

    /// <summary>
    /// Joins the remaining arguments with single spaces and, unlike GetPathIfAny, keeps any quotes.
    /// Returns empty when the index is past the end.
    /// </summary>
    private static string GetStringIfAny(IReadOnlyCollection<string> commandArguments, int commandIndex = 2) {
      if (commandIndex >= commandArguments.Count)
        return string.Empty;

      return string.Concat(commandArguments.Skip(commandIndex).Select(item => item + " ")).Trim();
    }

    /// <summary>
    /// Reads an optional leading value followed by a probe name made of the remaining arguments.
    /// Returns true only when a probe name was found. With more than two arguments it stops at
    /// once, leaving value null and probe empty.
    /// </summary>
    private static bool GetValueAndProbeIfAny(IReadOnlyList<string> commandArguments, out double? value, out string probeId) {
      value = null;
      probeId = "";
      var argumentIndex = 0;

      if (commandArguments.Count > 2)
        return false;

      value = GetValueIfAny(commandArguments, argumentIndex); 
      
      if (value.HasValue)
        ++argumentIndex;

      probeId = GetStringIfAny(commandArguments, argumentIndex);

      if (!String.IsNullOrEmpty(probeId))
        return true;
      return false;
    }

    /// <summary>
    /// Splits SETLENGTH, SETTOTALLENGTH and SETWIDTH arguments into an optional scene ID, an
    /// optional value and a probe name. Two leading numbers are read as scene and value, so "2 30
    /// Probe A" gives scene 2, value 30 and probe "Probe A". If the argument after a candidate
    /// scene ID is not a number, the first argument is read again as the value. "25 P1" first takes
    /// 25 as the scene, fails to read "P1" as a value, and ends with value 25, probe "P1" and no
    /// scene.
    /// </summary>
    private static void GetSceneValueProbeIfAny(IReadOnlyList<string> commandArguments, out int? sceneId, out double? value, out string probeId) {
      sceneId = GetNotLastIdIfAny(commandArguments, 0);

      value = GetValueIfAny(commandArguments, sceneId.HasValue ? 1 : 0);
      int index;

      if (value.HasValue) {
        index = sceneId.HasValue ? 2 : 1;
        probeId = GetStringIfAny(commandArguments, index);

        return;
      }

      // The fallback always clears the scene ID. With more than two arguments it yields no value
      // and an empty probe, so "1 X Y" reaches the handler as (null, null, "").
      double? localValue;
      GetValueAndProbeIfAny(commandArguments, out localValue, out probeId);
      sceneId = null;
      value = localValue;
    }

    /// <summary>
    /// Reads a parameter name and the integer after it. With no argument left after the IDs, the
    /// name is empty and set stays 0. With a name but a missing or non-integer value, set is null.
    /// "1 GAIN 5" gives scene-or-camera 1, name "GAIN" and set 5.
    /// </summary>
    private static void GetImageParameters(IReadOnlyList<string> commandArguments, out string command, out int? set, int commandIndex = 2) {
      command = "";
      set = 0;

      if (commandIndex >= commandArguments.Count)
        return;

      var commandsList = commandArguments.Skip(commandIndex).Select(item => item + " ");
      command = commandsList.First().Trim();
      ++commandIndex;
      set = GetLastIdIfAny(commandArguments, commandIndex);
    }

    /// <summary>
    /// Same layout as GetImageParameters with a decimal value: 0 when nothing follows the IDs, null
    /// when the value after the name is missing or unreadable.
    /// </summary>
    private static void GetCameraParameters(IReadOnlyList<string> commandArguments, out string command, out decimal? value, int commandIndex = 2) {
      command = "";
      value = 0m;

      if (commandIndex >= commandArguments.Count)
        return;

      var commandsList = commandArguments.Skip(commandIndex).Select(item => item + " ");
      command = commandsList.First().Trim();
      ++commandIndex;
      value = GetLastValueIfAny(commandArguments, commandIndex);
    }

    /// <summary>
    /// The value is every argument after the name joined by single spaces, so it may contain
    /// spaces. It is empty when nothing follows the name.
    /// </summary>
    private static void GetCalibrationParameters(IReadOnlyList<string> commandArguments, out string command, out string value, int commandIndex = 2) {
      command = "";
      value = "";

      if (commandIndex >= commandArguments.Count)
        return;

      var commandsList = commandArguments.Skip(commandIndex).Select(item => item + " ");
      command = commandsList.First().Trim();
      ++commandIndex;
      value = GetStringIfAny(commandArguments, commandIndex);
    }

    /// <summary>
    /// Sends only the file name of each path, one message per name ending in CRLF, so "C:\p\a.prj"
    /// goes out as "a.prj".
    /// </summary>
    private bool SendProjectList(IEnumerable<string> projectPaths) {
      foreach (string path in projectPaths) {
        if (!SendMessage(Path.GetFileName(path) + "\r\n"))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Sends values through TCP/IP, taking OutputFormat into account.
    /// </summary>
    /// <param name="values">Values to send.</param>
    /// <returns>True if succeeded, false if not.</returns>
    protected bool SendValues(double?[] values) {
      // A new formatter is built from OutputFormat on every call, so the current value of that
      // property applies to each send.
      string result = new OutputDataFormatter(OutputFormat).Format(values, false);

      return SendMessage(result);
    }

    internal bool TestSendValues(double?[] values) {
      return SendValues(values);
    }

    private bool SendInfoList(IEnumerable<string> infoList) {
      foreach (string info in infoList)
        if (!SendMessage(info + "\r\n"))
          return false;

      return true;
    }
  }
}
