namespace DeviceFirmwareUpdaterPC.Utilities
{
    /// <summary>
    /// Intel HEX record types, the two digits after the address in each record.
    /// </summary>
    public enum RecordType : ushort
    {
        Data = Constants.DATA_RECORD,
        EndFile = Constants.END_FILE_RECORD,
        ExtSegmentAddress = Constants.EXT_SEG_ADDR_RECORD,
        StartSegmentAddress = Constants.START_SEG_ADDR_RECORD,
        ExtLinearAddress = Constants.EXT_LINEAR_ADDR_RECORD,
        StartLinearAddress = Constants.START_LINEAR_ADDR_RECORD
    }
}
