// Stand-in for Microsoft.Win32.Interop.ResultWin32, the Win32 error-code table that
// ZenlaVioControlPipe uses to name the error of a failed DeviceIoControl. Only GetErrorName and
// the codes the USB pipes can meet are here.
using System.Reflection;

namespace Microsoft.Win32.Interop
{
    /// <summary>
    /// Win32 error codes by name.
    /// </summary>
    public static class ResultWin32
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_INVALID_FUNCTION = 1;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_PATH_NOT_FOUND = 3;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_HANDLE = 6;
        public const int ERROR_NOT_ENOUGH_MEMORY = 8;
        public const int ERROR_NOT_READY = 21;
        public const int ERROR_BAD_COMMAND = 22;
        public const int ERROR_CRC = 23;
        public const int ERROR_BAD_LENGTH = 24;
        public const int ERROR_GEN_FAILURE = 31;
        public const int ERROR_SHARING_VIOLATION = 32;
        public const int ERROR_NOT_SUPPORTED = 50;
        public const int ERROR_INVALID_PARAMETER = 87;
        public const int ERROR_SEM_TIMEOUT = 121;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        public const int ERROR_BAD_PIPE = 230;
        public const int ERROR_MORE_DATA = 234;
        public const int ERROR_NO_MORE_ITEMS = 259;
        public const int ERROR_OPERATION_ABORTED = 995;
        public const int ERROR_IO_INCOMPLETE = 996;
        public const int ERROR_IO_PENDING = 997;
        public const int ERROR_NOACCESS = 998;
        public const int ERROR_IO_DEVICE = 1117;
        public const int ERROR_DEVICE_NOT_CONNECTED = 1167;

        /// <summary>
        /// The name of the constant above that has the given code, or null if none has it.
        /// </summary>
        public static string GetErrorName(int result)
        {
            foreach (FieldInfo field in typeof(ResultWin32).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.IsLiteral && (int)field.GetRawConstantValue() == result)
                {
                    return field.Name;
                }
            }
            return null;
        }
    }
}
