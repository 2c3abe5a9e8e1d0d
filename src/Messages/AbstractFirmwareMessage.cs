/*
 * Base for every firmware message, command or reply. It holds the payload length and builds the
 * wire bytes in one array sized header plus payload, letting the subclass fill each part through
 * its own segment of that array.
 */
using System;

namespace DeviceFirmwareUpdaterPC.Messages
{
    public abstract class AbstractFirmwareMessage : IFirmwareMessage
    {
        protected AbstractFirmwareMessage(int length)
        {
            DataLength = length;
        }

        public int DataLength { get; }

        public byte[] Serialize()
        {
            var result = new byte[Constants.FIRMWARE_MESSAGE_HEADER_LENGTH + DataLength];
            SerializeHeader(new ArraySegment<byte>(result, 0, Constants.FIRMWARE_MESSAGE_HEADER_LENGTH));
            // The payload segment starts right after the header, so a subclass must write relative
            // to its segment's Offset.
            SerializePayload(new ArraySegment<byte>(result, Constants.FIRMWARE_MESSAGE_HEADER_LENGTH, DataLength));
            return result;
        }

        protected abstract void SerializeHeader(ArraySegment<byte> headerSegment);

        protected abstract void SerializePayload(ArraySegment<byte> payloadSegment);

        protected string MessageName
        {
            get
            {
                var name = GetType().Name;
                var pos = name.LastIndexOf('.');
                // Type.Name carries no namespace, so pos is normally -1 and Substring(0) keeps the
                // whole name.
                return name.Substring(pos + 1);
            }
        }

        public override string ToString()
        {
            return MessageName;
        }
    }
}
