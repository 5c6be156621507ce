/*
 * Holds the text token for each API command as a public string constant, so calling code can name
 * a command instead of repeating its literal. The class has no state and no methods, and each
 * token is a fixed upper-case string.
 */
namespace MercuryRtApiSdk
{
  /// <summary>
  /// Because each member is const, its value is copied into any assembly that reads it when that
  /// assembly is compiled. A changed token therefore reaches that assembly only after it is
  /// rebuilt.
  /// </summary>
  public static class ApiCommandIdentifiers
  {
    public const string ListProjectsCommand = "LISTPROJECTS";
    public const string CreateProjectCommand = "CREATEPROJECT";
    public const string LoadCommand = "LOAD";
    public const string LoadCalibration = "LOADCALIBRATION";
    public const string LoadThermalCal = "LOADTHERMALCAL";
    public const string LoadCoords = "LOADCOORDS";
    public const string StartCommand = "START";
    public const string RecomputeCommand = "RECOMPUTE";
    public const string StopCommand = "STOP";
    public const string GetValsCommand = "GETVALS";
    public const string GetLastCommand = "GETLAST";
    public const string GetImageCommand = "GETIMAGE";
    public const string GetVideoCommand = "GETVIDEO";
    public const string ExportCommand = "EXPORT";
    public const string DetectCommand = "DETECT";
    public const string ClearCommand = "CLEAR";
    public const string ResetProbesCommand = "RESETPROBES";
    public const string SetLengthCommand = "SETLENGTH";
    public const string SetTotalLengthCommand = "SETTOTALLENGTH";
    public const string SetWidthCommand = "SETWIDTH";
    public const string SetShadingCommand = "SETSHADING";
    public const string ImportProbesCommand = "IMPORTPROBES";
    public const string SetOffsetCommand = "SETOFFSET";
    public const string SetImageParametersCommand = "SETIMAGEPARAMETERS";
    public const string SetCameraParametersCommand = "SETCAMERAPARAMETERS";
    public const string GetInfoCommand = "GETINFO";
    public const string GetMobileInfoCommand = "GETMOBILEINFO";
    public const string CalibrationCommand = "CALIBRATION";
    public const string SubscribeCommand = "SUBSCRIBE";
  }
}
