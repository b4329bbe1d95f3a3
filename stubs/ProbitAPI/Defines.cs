// Stand-in for the maker's Probit API (not to be had here): the two enumerations of
// ProbitAPI.Global.Defines that the bootloaders use, with only the values they name.

namespace ProbitAPI.Global.Defines
{
    public enum eHardwareDeviceType
    {
        STANDARD = 0,
        MxS = 1
    }

    public enum eProbitAnswerResult
    {
        TIMEOUT = 1,
        PROBIT_ANSWER_ERROR_TIMEOUT_EXCEPTION = TIMEOUT,
        COMMAND_CANCELED = 2,
        INTERNAL_INTERRUPT = 3,
        PROBIT_ANSWER_ERROR_MAIN_COM_PORT_LOST = 4,
        PROBIT_ANSWER_ERROR_MAIN_COM_STREAM_LOST = 5
    }
}
