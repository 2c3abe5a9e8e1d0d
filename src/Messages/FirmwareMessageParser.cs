/*
 * Turns a received byte array back into a command object. The header is read first to get the kind
 * byte and the declared payload length. The array must then be exactly header plus that length,
 * and the payload slice goes to the Deserialize method of the matching command class. Both
 * start-upload commands also receive the manager properties. A short or mis-sized array, or a kind
 * with no case, ends in an ArgumentException.
 */
using System;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Messages.Command;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Messages
{
    public class FirmwareMessageParser
    {
        /// <summary>
        /// Decoded header: the first byte as a CommandKind and the length word taken from the next
        /// two bytes.
        /// </summary>
        private struct Header
        {
            public CommandKind Type { get; set; }
            public int DataLength { get; set; }
        }

        private static Header ParseHeader(byte[] serializedMessage)
        {
            if (serializedMessage.Length < Constants.FIRMWARE_MESSAGE_HEADER_LENGTH)
                throw new ArgumentException();

            var rawType = serializedMessage[0];
            // Byte 1 is passed as the low byte and byte 2 as the high byte, so bytes 0x10, 0x00
            // give a length of 16.
            var length = MiscUtils.GetWord(serializedMessage[1], serializedMessage[2]);
            return new Header
            {
                Type = (CommandKind)rawType,
                DataLength = length
            };
        }

        public static IFirmwareCommand ParseCommand(byte[] serializedMessage, ManagerProperties managerProperties)
        {
            var header = ParseHeader(serializedMessage);
            // Rejects both truncated and over-long input: with a declared length of 4, only an
            // array of header length plus 4 passes.
            if (serializedMessage.Length != Constants.FIRMWARE_MESSAGE_HEADER_LENGTH + header.DataLength)
                throw new ArgumentException();
            // Because of the check above, this slice is exactly DataLength bytes long, and it
            // shares the caller's array.
            var payload = new ArraySegment<byte>(serializedMessage, Constants.FIRMWARE_MESSAGE_HEADER_LENGTH, serializedMessage.Length - Constants.FIRMWARE_MESSAGE_HEADER_LENGTH);
            // A kind byte that matches no declared CommandKind still casts without error and falls
            // to the default case.
            switch (header.Type)
            {
                case CommandKind.StartUpload:
                    return StartUploadCommand.Deserialize(payload, managerProperties);
                case CommandKind.StartUploadSdi:
                    return StartUploadSdiCommand.Deserialize(payload, managerProperties);
                case CommandKind.DeviceInfo:
                    return DeviceInfoCommand.Deserialize(payload);
                case CommandKind.BootPassword:
                    return BootPasswordCommand.Deserialize(payload);
                case CommandKind.IdentifyFlashOk:
                    return IdentifyFlashOkCommand.Deserialize(payload);
                case CommandKind.IdentifyFlashError:
                    return IdentifyFlashErrorCommand.Deserialize(payload);
                case CommandKind.Unknown:
                    return UnknownCommand.Deserialize(payload);
                case CommandKind.ProgramDataChecksumError:
                    return ProgramDataChecksumErrorCommand.Deserialize(payload);
                case CommandKind.ProgramDataRetry:
                    return ProgramDataRetryCommand.Deserialize(payload);
                case CommandKind.Terminate:
                    return TerminateCommand.Deserialize(payload);
                case CommandKind.MoreProgramData:
                    return ProgramDataMoreCommand.Deserialize(payload);
                case CommandKind.ProgramDataError:
                    return ProgramDataErrorCommand.Deserialize(payload);
                case CommandKind.ProgramDataOk:
                    return ProgramDataOkCommand.Deserialize(payload);
                case CommandKind.ProgramDataVerifyError:
                    return ProgramDataVerifyErrorCommand.Deserialize(payload);
                case CommandKind.ProgramDataAddressError:
                    return ProgramDataAddressErrorCommand.Deserialize(payload);
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Reads only the header, so it needs just the header bytes and does not check the payload
        /// length.
        /// </summary>
        public CommandKind GetMessageType(byte[] messagePacketPayload)
        {
            return ParseHeader(messagePacketPayload).Type;
        }
    }
}
