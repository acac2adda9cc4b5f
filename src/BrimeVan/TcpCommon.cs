/*
 * Defines the numeric codes exchanged over a TCP link: a three-value stream state, the command
 * codes, and the reply codes. Neither code list gives explicit values beyond its first entry, so
 * each code's number depends on its position. Reordering or inserting an entry shifts every code
 * after it.
 */
namespace BrimeVan
{
    /// <summary>
    /// Off is the default value (0) of an uninitialised StreamState.
    /// </summary>
    public enum StreamState { Off, Streaming, Ending };

    /// <summary>
    /// Numbered from GardetraNone = 0 upward in declaration order. For example, GardetraOpen is 1,
    /// GardetraSilentConfigReq is 29 and GARDETRAGetSnapshot is 31.
    /// </summary>
    public enum GardetraTCPCommands
    {
        GardetraNone = 0,
        GardetraOpen,
        GardetraClose,
        GardetraStream,
        GardetraStop,

        GardetraStatusRequest,
        GardetraConfigRequest,
        GardetraDeviceListRequest,
        GardetraConfigSend,
        GardetraSendFile,
        GardetraErrorLogRequest,
        GardetraWarningLogRequest,
        GardetraEventLogRequest,
        GardetraClearLogs,
        GardetraGetAllLogs,
        GardetraDataRequest,
        GardetraReflashDownload,
        GardetraReflash,
        GardetraStart,
        GardetraSnapshot,
        GardetraStreamData,
        GardetraKeepAlive,
        GardetraUpdate,
        GardetraGetDir,
        GardetraDelFile,
        GardetraDisplayFile,
        GardetraDisplayHeader,
        GardetraComplete,
        GardetraStartCalibration,
        GardetraSilentConfigReq,

        /// <summary>
        /// These two follow GardetraSilentConfigReq and take its next numbers.
        /// </summary>
        GARDETRAGetFile,
        GARDETRAGetSnapshot
    };

    public enum GardetraTCPReplies
    {
      /// <summary>
      /// Starts at 1, so no reply shares the value 0. For example, GardetraOpenOK is 2 and
      /// GardetraOpenFail is 3.
      /// </summary>
      GardetraData =1,     GardetraOpenOK,      GardetraOpenFail,       GardetraCloseOK,
		GardetraCloseFail,   GardetraStartOK,     GardetraStartFail,      GardetraStopOK,
		GardetraStopFail,    GardetraStatusRequestOK, GardetraStatusRequestFail, GardetraConfigRequestOK,
		GardetraConfigRequestFail, GardetraDeviceListReply, GardetraSendFileData, GardetraSendFileFail,
		GardetraTimeSet,	    GardetraErrorLog,	GardetraWarningLog,	   GardetraEventLog,
		GardetraClearLogOK,	GardetraClearLogFail, GardetraStatusError,	GardetraFileError,
		GardetraFlashFileComplete, GardetraFlashOK, GardetraFlashFail,	GardetraMessage,
		GardetraRestartOK,	GardetraHeader, GardetraData2, UpdateOK, UpdateFail, GardetraGetDirOK,
        GardetraEOF, GARDETRASilentConfigReqOK, GardetraBusy,  GardetraCalStartOK
       
    };
}
