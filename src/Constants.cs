/*
 * Holds the compile-time values the updater shares: the history file name, serial baud rates and
 * block sizes, flash start addresses, Intel HEX record codes, frame byte positions, single-byte
 * control codes, timeouts, and the status and error text shown to the user. Everything is a const
 * except LIGHT_RED and the ADMINISTRATOR_PASSWORD property, which are evaluated at run time. A
 * const value is copied into each caller when it is compiled, so changing one means rebuilding
 * everything that uses it.
 */
using System.Drawing;

namespace DeviceFirmwareUpdaterPC
{
    public static class Constants
    {
        // Serial Number and Firmware Filename
        public const string SERIAL_FIRMWARE_FILENAME = "FirmwareHistory.txt";

        // Monitor Page Constants
        public const int MONITOR_PAGE_SIZE = 400;
        public const int MONITOR_PAGE_OFFSET = 50;

        // G6 Bootstrap tag
        public const string G6_BOOTSTRAP_TAG = "G61";

        // Constants for the power save mode timer
        public const int MAX_IDLE_SECONDS = 180;
        /// <summary>
        /// With MAX_IDLE_SECONDS at 180 and a 1-second check interval, idle time is sampled about
        /// 180 times before the limit is reached.
        /// </summary>
        public const int CHECK_IDLE_TIME_INTERVAL_SECONDS = 1; 

        // Some convenience integers for number of bytes to expect from a GOES reply and to send with the "Stay on" bootstrap command
        public const int REPLY_ENCODING_LENGTH = 4;
        public const int PAYLOAD_LENGTH = 0;
        public const int BOOT_REPLY_ENCODING_LENGTH = 6;
        /// <summary>
        /// Declared apart from BOOT_PASSWORD but must equal its character count, so changing the
        /// password means changing this length too.
        /// </summary>
        public const int BOOT_PASSWORD_LENGTH = 5;
        public const string BOOT_PASSWORD = "FTSBT";
        public const int FIRMWARE_MESSAGE_HEADER_LENGTH = 3;

        // Maximum blocks of bytes we are going to read or write from/to the GOES
        public const int MAX_READ_BLOCK_SIZE = 4096;

        // Minimum amount of time (in msec) to wait for a block of data to be received from GOES
        public const int MIN_READ_BLOCK_TIMEOUT = 1000;

        public const int MAX_WRITE_BLOCK_SIZE = 4096;
        public const int ENCODING_LENGTH = 0;

        // Constants from Embedded Atmel Programmer for record.
        public const ushort DATA_RECORD = 0;
        /// <summary>
        /// DATA_RECORD through START_LINEAR_ADDR_RECORD carry the six Intel HEX record-type codes,
        /// 0 to 5, in the order the format defines them.
        /// </summary>
        public const ushort END_FILE_RECORD = 1;
        public const ushort EXT_SEG_ADDR_RECORD = 2;
        public const ushort START_SEG_ADDR_RECORD = 3;
        public const ushort EXT_LINEAR_ADDR_RECORD = 4;
        public const ushort START_LINEAR_ADDR_RECORD = 5;
        public const int INTEL_HEX_MAX_LINE_LEN = 100;
        /// <summary>
        /// Nine characters come before the data on an Intel HEX line: the ':' start mark, two for
        /// the byte count, four for the address and two for the record type.
        /// </summary>
        public const int INTEL_HEX_HEADER_LEN = 9;
        public const char INTEL_HEX_START_OF_RECORD = ':';
        public const int PROG_FILL_CHAR = 0xFF;

        // Binary File information
        public const string TRUE_BINARY_FILE_EXTENSION = ".BIN";
        public const string BINARY_FILE_EXTENSION = ".fwb";

        public const int UPLOAD_ADDRESS_SIZE = 4;

        // Base addresses for bootloaders and applications
        public const int NORMAL_BOOT_START_ADDR = 0x1000000;
        public const int G6_BOOT_START_ADDR = 0x8000000;
        public const int RVT2_BOOT_START_ADDR = 0x400000;

        /// <summary>
        /// Each application starts 0x4000 bytes (16,384, or sixteen 1024-byte SECTOR_SIZE sectors)
        /// above its bootloader: 0x1004000 - 0x1000000, 0x8004000 - 0x8000000 and 0x404000 -
        /// 0x400000 each give 0x4000.
        /// </summary>
        public const int NORMAL_APP_START_ADDR = 0x1004000;
        public const int G6_APP_START_ADDR = 0x8004000;
        public const int RVT2_APP_START_ADDR = 0x404000;

        public const int SECTOR_SIZE = 1024;

        /// <summary>
        /// Read from the application setting AdministratorPassword, so that no password is built
        /// into the program; empty until the setting is given.
        /// </summary>
        public static string ADMINISTRATOR_PASSWORD => Properties.Settings.Default.AdministratorPassword;

        // Maximum serial ports allowed in Windows
        public const int MAX_WINDOWS_COMPORTS = 256;

        // GOES serial port values
        public const int GOES_BAUD_RATE = 9600;
        /// <summary>
        /// Each link pairs a baud rate with its largest chunk of programming data: GOES at 9600
        /// baud with 1024 bytes, RVT2 at 115200 with 2048 bytes, and SDI at 4800 with 64 bytes.
        /// </summary>
        public const int GOES_MAX_PROG_DATA_SIZE = 1024;

        // RVT2 serial port values
        public const int RVT2_BAUD_RATE = 115200;
        public const int RVT2_MAX_PROG_DATA_SIZE = 2048 ;

        // SDI serial port values
        public const int SDI_BAUD_RATE = 4800;
        public const int SDI_MAX_PROG_DATA_SIZE = 64;
        public const string BOOT_CODE_VERSION_STR = "boot code version: ";
        public const string SELF_TEST_COMPLETED_STR = "Self Test Completed";
        /// <summary>
        /// This wait is in seconds, while the waits after it are in milliseconds; mixing the two up
        /// would scale a wait by a factor of 1000.
        /// </summary>
        public const int MAX_WAIT_FOR_WAKEUP_TIME_SEC = 15;
        public const int PORT_OFF_WAIT_TIME_MS = 3000;
        public const int MAX_WAIT_FOR_UPLOAD_COMMAND_MS = 5000;
        public const int MAX_WAIT_FOR_COMMAND_MS = 1000;
        public const int MAX_WAIT_FOR_COMMAND_BYTE_MS = 30;
        public const int MAX_RETRIES = 3;
        /// <summary>
        /// Has the same value as NORMAL_BOOT_START_ADDR, 0x1000000, but is declared on its own, so
        /// changing one leaves the other unchanged.
        /// </summary>
        public const int BASE_OFFSET_ADDRESS = 0x1000000;

        // After the command length field name is Data Length

        public const double MAX_CMD_FRAME_PAYLOAD_LEN = 1024 * 8;

        public const ushort COMMAND_LENGTH_FIELD_SIZE = 1;
        public const ushort DATA_LENGTH_FIELD_SIZE = 2;
        public const ushort CHECKSUM_FIELD_SIZE = 2;
        public const ushort COMMAND_HEADER_FIELD_SIZE = 2;
        /// <summary>
        /// Evaluates to 2 + 8192 = 8194. It is a double because MAX_CMD_FRAME_PAYLOAD_LEN is one,
        /// so code that sizes a buffer with it must cast to an integer.
        /// </summary>
        public const double MAX_PACKET_SIZE = COMMAND_HEADER_FIELD_SIZE + MAX_CMD_FRAME_PAYLOAD_LEN;

        /// <summary>
        /// Byte offsets in a command frame: the command at 0, then the data length stored low byte
        /// first, at 1 and 2.
        /// </summary>
        public const ushort COMMAND_FIELD_IDX = 0;
        public const ushort LOW_LEN_FIELD_IDX = 1;
        public const ushort HIGH_LEN_FIELD_IDX = 2;

        /// <summary>
        /// The smallest valid payload is 1 command byte + 2 length bytes + 2 checksum bytes = 5;
        /// COMMAND_HEADER_FIELD_SIZE is not counted.
        /// </summary>
        public const uint MIN_PAYLOAD_LENGTH =  COMMAND_LENGTH_FIELD_SIZE + DATA_LENGTH_FIELD_SIZE + CHECKSUM_FIELD_SIZE;

        /// <summary>
        /// Several of these messages end in a space or ": ", such as GOES_NOT_RUNNING and
        /// GOES_RUNNING, so that more text can be appended.
        /// </summary>
        public const string FIRMWARE_FILEPATH_MISSING = "No firmware file path provided";
        public const string GOES_NOT_RUNNING          = "GOES application is NOT running. ";
        public const string GOES_RUNNING              = "GOES transmitter detected with boot code version : ";
        public const string GOES_NO_BOOTLOADER        = "No boot code version detected. ";
        public const string GOES_NO_REPLY             = "Error waiting on reply from GOES";
        public const string GOES_SEND_FAILED          = "Error sending data to GOES";
        public const string GOES_WRITE_FAILED         = "Error writing data to GOES";
        public const string GOES_PARSE_ERROR          = "GetFirmwareVersion(): GOES parse error: ";
        public const string COMMUNICATIONS_ESTABLISHED= "Communications Established";
        public const string DO_NOT_POWER_OFF          = "DO NOT POWER OFF TRANSMITTER UNTIL UPDATE COMPLETED!";
        public const string SELF_TEST_FAILED          = "Transmitter unable to complete Self Test";
        public const string UNKNOWN_ERROR             = "Unknown error";
        public const string DEVICE_RESTARTED          = "The device was restarted";
        public const string RESTART_DEVICE            = "*** POWER CYCLE THE DEVICE. ***";

        /// <summary>
        /// Format string for string.Format, taking the actual length and then the minimum; for
        /// example 3 and 5 give "Invalid packet length: 3, expected 5 or more".
        /// </summary>
        public const string INVALID_PACKET_LENGTH = "Invalid packet length: {0}, expected {1} or more";
        public const string INVALID_PACKET_LENGTH_SMALL = "Invalid packet length - too small";

        /// <summary>
        /// Each suffix starts with a space so it can be appended straight onto an error message to
        /// show which kind of wait ran out.
        /// </summary>
        public const string TIME_BASED_TIMEOUT  = " (time based timeout)";
        public const string READ_BASED_TIMEOUT  = " (read based timeout)";
        public const string BYTE_BASED_TIMEOUT  = " (byte based timeout)";
        public const string LINE_BASED_TIMEOUT  = " (line based timeout)";
        public const string TIMEOUT_EXCEPTION   = " (timeout exception)";
        public const string OTHER_EXCEPTION     = " (other exception)";

        public const string COMPORT_UNAVAILABLE_ERROR = "Failed to open serial port, ensure it is not in use by another program or service";
        public const string FIRMWARE_READ_FAILED = "Failed to read the firmware file, ensure it is of the correct type and uncorrupted";
        public const string ACCESS_CLOSED_PORT_FAILED = "Attempted to access closed port: ";
        public const string FILE_DELETE_ERROR = "An error occured while deleting temp files";

        public const string OPENING_SERIAL_PORT_MSG = "Opening Serial Port";
        public const string STARTNG_UPLOAD_MSG = "*** Starting Upload ***";
        public const string JUMPING_TO_APPLICATION_MSG = "Jumping to Application";
        public const string READING_BINARY_FILE_MSG = "Reading binary file";
        public const string UBICOM_SENDING_BLOCKS_MSG = "Uploading binary file blocks to Ubicom";
        public const string UBICOM_CONFIRMATION_MSG = "Programming completed successfully!";

        public const string UBICOM_SENDING_CLOSE = "Sending closing Packet";
        public const string UBICOM_INIT_SUCCESS = "Initial packet successfully sent";
        public const string UBICOM_ERASING_SECTORS = "Ubicom is erasing its sectors";
        public const string UBICOM_SENDING_OPEN = "Sending opening block";
        public const string UBICOM_ENTER_COMMAND_MODE = "Entering command mode";
        public const string UBICOM_UI_STARTSTRING = "======================";
        public const string UBICOM_SELECT_PROGRAM_FIRMWARE = "Selecting to program new firmware";
        public const string UBICOM_WAITING = "Waiting";

        public const string UBICOM_PREPARE_FAILED = "Ubicom failed prepare itself for firmware";
        public const string UBICOM_ASK_FAILED = "Ubicom failed ask for firmware";
        public const string UBICOM_WRITE_FAILED = "Could not write to the Ubicom, ensure it is connected properly";
        public const string UBICOM_READBYTE_FAILED = "Could not read byte from Ubicom, ensure it is connected properly";
        public const string UBICOM_READLINE_FAILED = "Could not read line from Ubicom, ensure it is connected properly";
        public const string UBICOM_FEEDBACK_FAILED = "Ubicom completion feedback was not received";
        public const string UBICOM_CONFIRM_FAILED = "Upload failed, Ubicom did not confirm successful upload";

        public const string UBICOM_NO_ACK_RECIEVED = "Could not send a packet, no ACK was recieved";

        public const string UBICOM_NO_CLOSE_ACK = "Could not send close block, no ACK recieved for closing block";
        public const string UBICOM_NO_EOT_ACK = "Could not send close block, no ACK recieved for EOT";
        public const string UBICOM_NO_CLOSE_C = "Could not send close block, no \"C\" recieved for EOT";

        public const string UBICOM_NO_INIT_C = "Could not send the initial packet to the Ubicom (did not recieve \"C\")";
        public const string UBICOM_NO_INIT_ACK = "Could not send the initial packet to the Ubicom (did not recieve \"ACK\")";

        public const string UBICOM_RESTARTING = "Ubicom is currently restarting";
        public const string UBICOM_RESTART_FAILED = "Failed to restart the Ubicom";

        public const string UBICOM_JUMPING_TO_APPLICATION_FEEDBACK = "Jumping";

        /// <summary>
        /// Single-byte protocol markers holding their standard ASCII control-code values. C is the
        /// letter 'C' (0x43), the reply that UBICOM_NO_INIT_C and UBICOM_NO_CLOSE_C report as not
        /// received.
        /// </summary>
        public const byte ACK = 0x06;
        public const byte C = 0x43;
        public const byte NAK = 0x15;
        public const byte STX = 0x02;
        public const byte EOT = 0x04;
        public const byte NULL = 0x00;
        public const byte SPACE = 0x20;
        public const byte SUB = 0x1A;

        /// <summary>
        /// Unlike the byte constants above, these are strings, for writing to the port as text: a
        /// carriage return, the escape character, and the digits "1" and "4".
        /// </summary>
        public const string CR = "\r";
        public const string ESC = "\x1b";
        public const string ONE = "1";
        public const string FOUR = "4";

        // Timeout values for NakRead operations (in seconds)
        public const int TIMEOUT_SECONDS = 10;
        /// <summary>
        /// Despite the heading above, this value is in milliseconds; only TIMEOUT_SECONDS is in
        /// seconds.
        /// </summary>
        public const int IO_TIMEOUT_MILLISECONDS = 500;
        /// <summary>
        /// These two are counts of timeouts, not durations; the long limit of 240 is 24 times the
        /// normal limit of 10.
        /// </summary>
        public const int MAXIMUM_TIMEOUTS = 10;  // with sectors
        public const int LONG_MAXIMUM_TIMEOUTS = 240;  // with boot sectors

        public const int EXTRA_INCREMENTS = 10;// timeount extra increments

        //Frame Header/Footer Size
        public const int HEADER_SIZE = 3;
        /// <summary>
        /// A full frame is HEADER_SIZE 3 + DATA_SIZE 1024 + FOOTER_SIZE 2 = 1029 bytes.
        /// </summary>
        public const int FOOTER_SIZE = 2;

        // number of bytes of program data for each sector, 1024
        public const int DATA_SIZE = 1024;
        /// <summary>
        /// Header layout: STX at byte 0, the block number at byte 1 and its inverted copy at byte
        /// 2.
        /// </summary>
        public const int STX_POS = 0;
        public const int BYTE_NUM_POS = 1;
        public const int INV_BYTE_NUM_POS = 2;

        /// <summary>
        /// The two CRC bytes come straight after the header and the data: 3 + 1024 = 1027 = 0x403,
        /// and the next byte is 1028 = 0x404.
        /// </summary>
        public const int CRC_A_POS = 0x00000403;    // 10 bit CRC ( zero relative)
        public const int CRC_B_POS = 0x00000404;    // 10 bit CRC ( zero relative)

        /// <summary>
        /// The UBICOM link has two rates: 115200 here and a slower 9600 for command mode.
        /// </summary>
        public const int UBICOM_BAUDRATE = 115200;
        public const int UBICOM_COMMAND_BAUDRATE = 9600;

        /// <summary>
        /// Color cannot be a const, so this is static readonly. ColorTranslator.FromHtml parses
        /// "#FF666B" once, giving red 255, green 102 and blue 107.
        /// </summary>
        public static readonly Color LIGHT_RED = ColorTranslator.FromHtml("#FF666B");
    }
}
