/*
 * Wraps any conversion failure with a fixed message, keeping the original as InnerException.
 */
using System;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public class IntelHexException : Exception
    {
        public IntelHexException(Exception e) : base("IntelHexException", e)
        {
        }

        public string ErrorMessage => Message;
    }
}
