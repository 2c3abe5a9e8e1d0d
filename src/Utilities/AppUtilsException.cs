/*
 * Wraps another exception as the inner exception under the fixed message "AppUtilsException",
 * which ErrorMessage returns.
 */
using System;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public class AppUtilsException : Exception
    {
        public string ErrorMessage
        {
            get { return Message; }
        }

        public AppUtilsException(Exception e)
            : base("AppUtilsException", e)
        {
        }
    }
}
