using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Ports;

using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Firmware
{
    /// <summary>
    /// This is the class for the state of the firmware downloading and its process.
    /// </summary>
    public class ManagerProperties
    {
        #region Class Members

        /// <summary>
        /// Public delegate type defined to use an error event from the configuration
        /// </summary>
        public delegate void MessageHandler(String message);

        /// <summary>
        /// Event that occurs in the plugin, providing the error data.
        /// </summary>
        public event MessageHandler ErrorAdded;

        private FileStream _fileHandle;

        /// <summary>
        /// Result of the firmware upload
        /// </summary>
        public UploadResult UploadResult;

        /// <summary>
        /// Result code of the firmware upload
        /// </summary>
        public UploadResultCode UploadResultCode;

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Class constructor
        /// </summary>
        public ManagerProperties()
        {
            this.BinFileHandle = null;
            this.SerialNumber = null;
            this.FromBootCodeVersion = null;
            this.FromFirmwareVersion = null;
            this.ProgControl = new ProgControlRecord();
            this.CurState = UploadState.Idle;
            this.ProgrammingStartTime = this.ProgrammingEndTime = DateTime.Now;
            this.UploadResultCode = UploadResultCode.None;
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Get the binary file handler
        /// </summary>
        public FileStream BinFileHandle
        {
            get { return _fileHandle; }
            private set { _fileHandle = value; }
        }

        //Path and name of the converted binary file
        private string BinaryFilenameAndPath { get; set; }

        private string _hexFilenameAndPath;

        /// <summary>
        /// Set and return the Path and name of the Intel Hex file
        /// </summary>
        public string HexFilenameAndPath
        {
            get { return _hexFilenameAndPath; }

            set
            {
                _hexFilenameAndPath = value;

                // A null or empty value is stored as given and parsing is skipped, so the device
                // ID, type and version keep whatever the previous name set.
                if (string.IsNullOrEmpty(_hexFilenameAndPath))
                {
                    return;
                }

                // Stored upper-cased, so later extension checks compare against upper-case forms
                // such as ".BIN", and the device ID and type tokens are matched in upper case.
                _hexFilenameAndPath = _hexFilenameAndPath.ToUpper();

                //Reset
                Code = FirmwareType.Undefined;
                // Cleared before parsing so a name that fails part-way never keeps the version
                // from the previous file.
                _toFirmwareVersion = null;

                try
                {
                    //Get the file name with its extension
                    var strFileName = Path.GetFileName(_hexFilenameAndPath);

                    if (string.IsNullOrEmpty(strFileName))
                    {
                        return;
                    }

                    //Change extension: HEX/Image --> FWB
                    var strBinaryFilename = Path.ChangeExtension(strFileName, Constants.BINARY_FILE_EXTENSION);

                    //Path + name + extension
                    BinaryFilenameAndPath = Path.GetTempPath() + strBinaryFilename;

                    //Get File Name Without Extension
                    var strFileRoot = Path.GetFileNameWithoutExtension(_hexFilenameAndPath);

                    if (string.IsNullOrEmpty(strFileRoot))
                    {
                        return;
                    }

                    //For AirTalk, remote GOES ID
                    var comIndex = strFileRoot.IndexOf("-COM");
                    if (comIndex >= 0)
                    {
                        // Everything from the first "-COM" onward is dropped before splitting, so
                        // "G61_APP_1.2-COM3" parses like "G61_APP_1.2".
                        strFileRoot = strFileRoot.Substring(0, comIndex); //Note: No '-COM'
                    }

                    //Now, the format is as follows:
                    //  (Device ID) _ (Firmware Type) _ (Version Number)

                    int i;

                    //Device ID: 1st portion
                    var strId = string.Empty;
                    // The loop bound allows index == Length, so a name with no '_' reads past the
                    // end and throws; the catch below then clears every parsed field.
                    for (i = 0; i <= strFileRoot.Length; i++)
                    {
                        if (strFileRoot[i] == '_')
                        {
                            break;
                        }
                        strId += strFileRoot[i];
                    }

                    // Set before the type is parsed, so SelectedDeviceType and SelectedModelType
                    // already reflect this ID in the TX312 branch below.
                    SelectedDeviceIdStr = strId;

                    //Firmware Type

                    //Prepare for the next portion evaluation
                    var strFirmwareType = string.Empty;
                    // Skips the '_' that ended the device ID.
                    i++;
                    for (; i <= strFileRoot.Length; i++)
                    {
                        if (strFileRoot[i] == '_')
                        {
                            break;
                        }
                        strFirmwareType += strFileRoot[i];
                    }

                    if (strFirmwareType == "BOOT")
                    {
                        Code = FirmwareType.Boot;
                    }
                    else if (strFirmwareType == "APP")
                    {
                        Code = FirmwareType.App;
                    }
                    else if ((this.SelectedDeviceType == DeviceType.Undefined)
                        || (this.SelectedDeviceType == DeviceType.TX312))
                    {
                        // A "TX312" token is taken as an application image only when the next
                        // three characters are "APP", and i moves past them so the version starts
                        // after that.
                        if ("TX312" == strFirmwareType)
                        {
                            // Indices i+1 to i+3 are read, so i+3 must be a valid index.
                            if (i + 3 < strFileRoot.Length)
                            {
                                if (('A' == strFileRoot[i + 1])
                                    && ('P' == strFileRoot[i + 2])
                                    && ('P' == strFileRoot[i + 3]))
                                {
                                    Code = FirmwareType.App;
                                    i += 3;
                                }
                                else
                                {
                                    Code = FirmwareType.Undefined;
                                }
                            }
                            else
                            {
                                Code = FirmwareType.Undefined;
                            }
                        }
                        else
                        {
                            //Not TX312
                            Code = FirmwareType.Undefined;
                        }
                    }
                    else
                    {
                        //The given firmware type doesn't fit to the an expected value
                        Code = FirmwareType.Undefined;
                    }

                    //Extract the Version Number as "ToFirmwareVersion"
                    _toFirmwareVersion = strFileRoot.Substring(i + 1, strFileRoot.Length - (i + 1));

                    //Note: The version number may include 'V'. In this case, remove 'V' here.
                    if (_toFirmwareVersion.ToUpper().StartsWith("V"))
                    {
                        // The 'V' is dropped here because the version getters add one back.
                        _toFirmwareVersion = _toFirmwareVersion.Substring(1, _toFirmwareVersion.Length - 1);
                    }
                }
                catch
                {
                    // Any parsing failure leaves every derived field cleared, so no half-parsed
                    // name is ever used.
                    _hexFilenameAndPath = string.Empty;
                    BinaryFilenameAndPath = string.Empty;
                    SelectedDeviceIdStr = string.Empty;
                    Code = FirmwareType.Undefined;
                    _toFirmwareVersion = null;
                }
            }
        }

        /// <summary>
        /// Get the selected device ID string (from the binary file)
        /// </summary>
        public string SelectedDeviceIdStr { get; private set; }

        /// <summary>
        /// Return the selected device type detected from the binary file
        /// </summary>
        public DeviceType SelectedDeviceType
        {
            get { return GetDeviceType(this.SelectedDeviceIdStr); }
        }

        /// <summary>
        /// Return the selected model type detected from the binary file
        /// </summary>
        public ModelType SelectedModelType
        {
            get { return GetModelType(this.SelectedDeviceIdStr); }
        }

        //Firmware or Bootstrap code
        private FirmwareType Code { get; set; }

        //Serial modes: Standard or Enhanced
        private ProtocolType Protocol
        {
            get
            {
                // Only SDI devices use the enhanced serial mode; the same choice is passed to the
                // Intel Hex conversion.
                return ((SelectedDeviceType == DeviceType.SDI)
                    ? ProtocolType.Enhanced : ProtocolType.Standard);
            }
        }

        /// <summary>
        /// Set and get the checksum state (On/Off)
        /// </summary>
        public ChecksumState Checksum { get; set; }

        /// <summary>
        /// Set and get the program control information controlling the segment, address and data sizes etc
        /// </summary>
        public ProgControlRecord ProgControl { get; private set; }

        /// <summary>
        /// Get and set the ture if started to program
        /// </summary>
        public bool HasProgrammingStarted { get; set; }

        /// <summary>
        /// Set the start time of the uploading code to the target device
        /// </summary>
        public DateTime ProgrammingStartTime { get; set; }

        /// <summary>
        /// Set the end time of the uploading code to the target device
        /// </summary>
        public DateTime ProgrammingEndTime { get; set; }

        /// <summary>
        /// Set and get the state of the firmware upload
        /// </summary>
        public UploadState CurState { get; set; }

        private string _fromBootstrapVersion;

        /// <summary>
        /// Set and get the source bootstrap version
        /// </summary>
        public string FromBootCodeVersion
        {
            get
            {
                if (!string.IsNullOrEmpty(_fromBootstrapVersion))
                {
                    // The 'V' is kept out of the stored value and added on read; an unset version
                    // reads as an empty string.
                    return 'V' + _fromBootstrapVersion;
                }

                return string.Empty;
            }

            set { _fromBootstrapVersion = value; }
        }

        private string _toFirmwareVersion;

        /// <summary>
        /// Get the target firmware version retrieved from the target file. It is set through 
        /// HexFilenameAndPath attribute.
        /// </summary>
        public string ToFirmwareVersion
        {
            get
            {
                if (!string.IsNullOrEmpty(_toFirmwareVersion))
                {
                    return 'V' + _toFirmwareVersion;
                }

                return string.Empty;
            }
        }

        private string _fromFirmwareVersion;

        /// <summary>
        /// Set and get the source firmware version. This value is gotten from the target device.
        /// </summary>
        public string FromFirmwareVersion
        {
            get
            {
                if (!string.IsNullOrEmpty(_fromFirmwareVersion))
                {
                    return 'V' + _fromFirmwareVersion;
                }

                return string.Empty;
            }

            set { _fromFirmwareVersion = value; }
        }

        /// <summary>
        /// Set and get the target device serial number
        /// </summary>
        public string SerialNumber { get; set; }

        #endregion

        #region Methods

        //-----------------------------
        //Local Functions
        //-----------------------------

        //Method to notify an error event for the configuration
        private void AddError(string error)
        {
            if (ErrorAdded != null)
            {
                ErrorAdded(error);
            }
        }

        /// <summary>
        /// Query if the file stream open
        /// </summary>
        /// <returns>True if the file stream is open</returns>
        public bool IsBinaryFileStreamOpen()
        {
            return (this.BinFileHandle != null);
        }

        /// <summary>
        /// Query if the conversion is required, i.e. the binary file doesn't exist.
        /// </summary>
        public bool IsConversionRequired()
        {
            try
            {
                if (string.IsNullOrEmpty(Path.GetExtension(this.HexFilenameAndPath)))
                {
                    // Both checks run before any file access, so a name without an extension is
                    // reported as a ManagerException and never reaches File.Exists.
                    throw new Exception("Filename is not valid.");
                }

                if (string.IsNullOrEmpty(Path.GetExtension(this.BinaryFilenameAndPath)))
                {
                    throw new Exception("Filename is not valid.");
                }

                // A converted file already in the temp folder is treated as current; it is not
                // compared with the source image.
                return !File.Exists(this.BinaryFilenameAndPath);
            }
            catch (ManagerException)
            {
                throw;
            }
            catch (Exception e)
            {
                //Upper layer expects a specific exception type
                throw new ManagerException(e);
            }
        }

        /// <summary>
        /// Convert the Intel Hex file to binary file and open it as a file stream
        /// </summary>
        /// <returns>True if successful</returns>
        public bool ConvertAndOpenBinaryFileStream()
        {
            try
            {
                if (string.IsNullOrEmpty(Path.GetExtension(this.HexFilenameAndPath)))
                {
                    throw new Exception("Filename is not valid.");
                }

                if (string.IsNullOrEmpty(Path.GetExtension(this.BinaryFilenameAndPath)))
                {
                    throw new Exception("Filename is not valid.");
                }

                return ConvertAndOpenBinaryFileStreamImpl();
            }
            catch (ManagerException)
            {
                throw;
            }
            catch (Exception e)
            {
                //Upper layer expects a specific exception type
                throw new ManagerException(e);
            }
        }


        /// <returns>True if successful</returns>
        private bool ConvertAndOpenBinaryFileStreamImpl()
        {
            #region Convert from Intel Hex to Binary

            //Conversion from Intel Hex to Binary
            if (Path.GetExtension(this.HexFilenameAndPath) != Constants.TRUE_BINARY_FILE_EXTENSION)
            {
                // Images whose extension is ".BIN" are not converted; this comparison relies on
                // the setter having upper-cased the path.
                if (!IntelHex.ConvertFileFromIntelToBinary(this.HexFilenameAndPath,
                    this.BinaryFilenameAndPath,
                    this.Protocol))
                {
                    return false;
                }
            }
            else
            {
                // A binary image needs no conversion, so the chosen image itself is opened.
                this.BinaryFilenameAndPath = this.HexFilenameAndPath;
            }

            #endregion

            #region Open Binary File

            //Record the binary file size and open the binary file afterward.
            ProgControl.FileSizeB = FileUtils.GetFileSizeInBytes(this.BinaryFilenameAndPath);
            // The size is recorded before the file is opened. The stream stays open until
            // CloseBinaryFileStream is called, and a second call replaces the handle without
            // closing the old one.
            BinFileHandle = File.OpenRead(this.BinaryFilenameAndPath);
            return true;

            #endregion
        }

        /// <summary>
        /// Close the file stream of the binary file
        /// </summary>
        public void CloseBinaryFileStream()
        {
            if (BinFileHandle != null)
            {
                BinFileHandle.Close();
                BinFileHandle = null;
            }
        }

        /// <summary>
        /// Return the timestamp of the time taken to upload the code to the target device
        /// </summary>
        /// <returns>String of the timestamp</returns>
        public string GetProgrammingDuration()
        {
            var ts = ProgrammingEndTime - ProgrammingStartTime;
            // Hours appear only when non-zero, so 75.5 seconds prints as "01:15.500". Days are
            // never shown.
            var strTime = (ts.Hours != 0) ? (ts.Hours.ToString("00") + ':') : string.Empty;
            strTime += ts.Minutes.ToString("00") + ':';
            strTime += ts.Seconds.ToString("00") + '.';
            strTime += ts.Milliseconds.ToString("000");
            return strTime;
        }

        private static DeviceType GetDeviceType(string deviceIdStr)
        {
            if (string.IsNullOrEmpty(deviceIdStr))
            {
                return DeviceType.Undefined;
            }

            if (!Manager.DeviceIdToDeviceTypeMap.ContainsKey(deviceIdStr))
            {
                return DeviceType.Undefined;
            }

            return Manager.DeviceIdToDeviceTypeMap[deviceIdStr];
        }

        private static ModelType GetModelType(string deviceIdStr)
        {
            if (string.IsNullOrEmpty(deviceIdStr))
            {
                return ModelType.Undefined;
            }

            if (!Manager.DeviceIdToModelTypeMap.ContainsKey(deviceIdStr))
            {
                return ModelType.Undefined;
            }

            return Manager.DeviceIdToModelTypeMap[deviceIdStr];
        }

        /// <summary>
        /// Get the available COM ports for the given device type
        /// </summary>
        /// <param name="deviceType">Connected device type</param>
        /// <returns>List of available COM ports</returns>
        public List<string> GetPorts(DeviceType deviceType)
        {
            // The deviceType argument is not used; every serial port the system reports is
            // returned.
            return new List<string>(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Validate the binary file
        /// </summary>
        /// <returns>True if valid</returns>
        public bool IsValidBinaryFile()
        {
            try
            {
                if (BinFileHandle == null)
                {
                    throw new Exception("Binary file is not open");
                }

                // The name is checked first, and the file is read only when the name passes.
                return IsValidBinaryFileNameImpl() && IsValidBinaryFileImpl();
            }
            catch (ManagerException)
            {
                throw;
            }
            catch (Exception e)
            {
                //Upper layer expects a specific exception type
                throw new ManagerException(e);
            }
        }

        private bool IsValidBinaryFileNameImpl()
        {
            if (string.IsNullOrEmpty(SelectedDeviceIdStr) || (Code == FirmwareType.Undefined))
            {
                return false;
            }

            // Boot images are always rejected here, so the Boot cases in IsValidBinaryFileImpl are
            // never reached through IsValidBinaryFile.
            if (Code == FirmwareType.Boot)
            {
                return false;
            }

            return true;
        }

        private bool IsValidBinaryFileImpl()
        {
            var dataDynamic = new byte[4];

            //For SDI-12_ASCII, there is no start address in Intel Hex file.
            if (SelectedDeviceType == DeviceType.SDI)
            {
                // The stream position is left unchanged for SDI because nothing has been read yet.
                return true;
            }

            //Get the start address of program control information.
            if (4 != FileUtils.FileRead(BinFileHandle, ref dataDynamic, 0, 4))
            {
                //Fail to read 4 data sizes, treat the binary file as invalid file.
                ProgControl.SentProgDataSize = ProgControl.FileSizeB;
                return false;
            }

            //Got the start address
            var retAddr = MiscUtils.ValueFromBytesInBigEndian(dataDynamic, 4);

            var bRetVal = true;
            var strMsg = "";

            //Verify if the binary file is valid or not
            switch (Code)
            {
                case FirmwareType.Boot:
                    if (this.SelectedDeviceType == DeviceType.AirTalk)
                    {
                        if (Constants.RVT2_BOOT_START_ADDR != retAddr)
                        {
                            strMsg = "Upload aborted. Invalid AirTalk boot code load address!";
                            bRetVal = false;
                        }
                    }
                    else //non AirTalk
                    {
                        uint bootAddr = Constants.NORMAL_BOOT_START_ADDR;
                        // G6 models load at 0x08000000; other non-AirTalk devices load at
                        // 0x01000000. Application images sit 0x4000 above each of these.
                        if (this.SelectedModelType == ModelType.G6)
                        {
                            bootAddr = Constants.G6_BOOT_START_ADDR;
                        }

                        if (bootAddr != retAddr)
                        {
                            strMsg = "Upload aborted. Invalid boot code load address!";
                            bRetVal = false;
                        }
                    }
                    break;

                case FirmwareType.App:
                    if (this.SelectedDeviceType == DeviceType.AirTalk)
                    {
                        if (Constants.RVT2_APP_START_ADDR != retAddr)
                        {
                            strMsg = "Upload aborted. Invalid AirTalk application load address!";
                            bRetVal = false;
                        }
                    }
                    else //non AirTalk
                    {
                        uint appAddr = Constants.NORMAL_APP_START_ADDR;
                        if (this.SelectedModelType == ModelType.G6)
                        {
                            appAddr = Constants.G6_APP_START_ADDR;
                        }

                        if (appAddr != retAddr)
                        {
                            strMsg = "Upload aborted. Invalid application load address!";
                            bRetVal = false;
                        }
                    }

                    break;

                default:
                    strMsg = "Upload aborted. Unsupported device for application update";
                    bRetVal = false;
                    break;
            }

            if (!bRetVal)
            {
                ProgControl.SentProgDataSize = ProgControl.FileSizeB;
                AddError(strMsg);
                CurState = UploadState.Idle;
                return false;
            }

            //Return the stream pointer to the start address. This is because the stream pointer was
            //modified when we read program control information. It will be re-used when uploading
            //firmware image to the target.
            FileUtils.FileSeek(BinFileHandle, 0, SeekOrigin.Begin);
            return true;
        }

        /// <summary>
        /// Load program control information from the binary file
        /// </summary>
        public void LoadProgramControl()
        {
            try
            {
                if (BinFileHandle == null)
                {
                    throw new Exception("Binary file is not open!");
                }

                LoadProgramControlImpl();
            }
            catch (ManagerException)
            {
                throw;
            }
            catch (Exception e)
            {
                //Upper layer expects a specific exception type
                throw new ManagerException(e);
            }
        }

        private void LoadProgramControlImpl()
        {
            ushort iDataSize;
            var dataDynamic = new byte[4];
            var addrDynamic = new byte[4];

            if (!IsBinaryFileStreamOpen())
            {
                throw new Exception("Binary file stream is not open!");
            }

            // This runs only once per image: IsReprogramming is set at the end, and later calls do
            // nothing.
            if (!ProgControl.IsReprogramming)
            {
                if (SelectedDeviceType == DeviceType.SDI)
                {
                    //Read the total section number: two bytes
                    iDataSize = FileUtils.FileRead(BinFileHandle, ref dataDynamic, 0, 2);

                    //Accumulate the binary read size
                    ProgControl.TotalReadSize = ProgControl.TotalReadSize + iDataSize;

                    if (iDataSize != 2)
                    {
                        throw new Exception("Failed to read total segment number from the file");
                    }

                    // The segment count is two big-endian bytes, for example 00 03 gives 3.
                    ProgControl.TotalSegmentNbr = (ushort)((dataDynamic[0] << 8) + dataDynamic[1]);

                    //Read the address of the current segment: 4 bytes
                    iDataSize = FileUtils.FileRead(BinFileHandle, ref addrDynamic, 0, 4);

                    //Accumulate the binary read size
                    ProgControl.TotalReadSize = ProgControl.TotalReadSize + iDataSize;

                    if (iDataSize != 4)
                    {
                        throw new Exception("Failed to read the address of the current segment from the file");
                    }

                    //Read the length of the current segment: 4 bytes
                    iDataSize = FileUtils.FileRead(BinFileHandle, ref dataDynamic, 0, 4);

                    //Accumulate the binary read size
                    ProgControl.TotalReadSize = ProgControl.TotalReadSize + iDataSize;

                    if (iDataSize != 4)
                    {
                        throw new Exception("Failed to read the length of the current segment from the file");
                    }

                    // A 4-byte length is cast to int, so values of 0x80000000 and above become
                    // negative.
                    ProgControl.CurSegmentTotalSize = (int)MiscUtils.ValueFromBytesInBigEndian(dataDynamic, 4);

                    //Update parameters specific to the current segment
                    ProgControl.CurSegmentNbr = 1;
                    ProgControl.CurSegmentReadSize = 0;
                }
                else
                {
                    //Read run address: 4 bytes
                    iDataSize = FileUtils.FileRead(BinFileHandle, ref addrDynamic, 0, 4);

                    if (iDataSize != 4)
                    {
                        //Don't have run address information
                        throw new Exception("Wrong upload address read from the file");
                    }

                    //Accumulate total read: 4 bytes of run address read
                    ProgControl.TotalReadSize += iDataSize;

                    if (Code == FirmwareType.Boot)
                    {
                        //Choose the boot code load address and overwrite the original run address value
                        addrDynamic = SelectedDeviceType == DeviceType.AirTalk
                            ? ((uint)Constants.RVT2_BOOT_START_ADDR).ToBigEndianBytes(4)
                            : ((uint)Constants.NORMAL_BOOT_START_ADDR).ToBigEndianBytes(4);
                    }
                }

                ProgControl.IsReprogramming = true;
                ProgControl.StartProgAddr = MiscUtils.ValueFromBytesInBigEndian(addrDynamic, 4);
                ProgControl.CurProgAddr = ProgControl.StartProgAddr;
            }
        }

        /// <summary>
        /// Returns the class instance in the stringified output for the debugging purpose.
        /// </summary>
        /// <returns>String data</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append("Device Type : " + this.SelectedDeviceIdStr + "\r\n");
            sb.Append("Firmware Type : " + this.Code + "\r\n");
            sb.Append("Protocol Type : " + this.Protocol + "\r\n");
            sb.Append("Is Checksum Enabled : " + this.Checksum + "\r\n");
            sb.Append("Has Programming Started : " + this.HasProgrammingStarted + "\r\n");
            sb.Append("Current State : " + this.CurState + "\r\n");
            sb.Append("To App Version : " + this.ToFirmwareVersion + "\r\n");
            sb.Append("From App Version : " + this.FromFirmwareVersion + "\r\n");
            sb.Append("Binfilehandler: " + this.BinFileHandle + "\r\n");

            return sb.ToString();
        }

        #endregion
    }
}
