/*
 * Base for reply messages: it stores the kind of the command being answered and writes it as the
 * first header byte, followed by the two bytes of the payload length.
 */
using System;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Messages
{
    public abstract class AbstractFirmwareReply : AbstractFirmwareMessage, IFirmwareReply
    {
        protected AbstractFirmwareReply(int payloadLength, CommandKind associatedCommandKind) : base(payloadLength)
        {
            AssociatedKind = associatedCommandKind;
        }

        public CommandKind AssociatedKind { get; }

        protected override void SerializeHeader(ArraySegment<byte> headerSegment)
        {
            headerSegment.Array[headerSegment.Offset] = (byte)AssociatedKind;
            // The length is cast to ushort, so only its low 16 bits are sent.
            headerSegment.Array[headerSegment.Offset + 1] = ((ushort)DataLength).LowByte();
            headerSegment.Array[headerSegment.Offset + 2] = ((ushort)DataLength).HighByte();
        }
    }
}
