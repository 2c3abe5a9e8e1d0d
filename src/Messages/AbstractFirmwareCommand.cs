/*
 * Base for command messages: it fixes the command kind at construction and writes the three-byte
 * header that the base class's Serialize asks for.
 */
using System;

namespace DeviceFirmwareUpdaterPC.Messages
{
    public abstract class AbstractFirmwareCommand : AbstractFirmwareMessage, IFirmwareCommand
    {
        protected AbstractFirmwareCommand(CommandKind kind, int length) : base(length)
        {
            Kind = kind;
        }

        public CommandKind Kind { get; }

        protected override void SerializeHeader(ArraySegment<byte> headerSegment)
        {
            headerSegment.Array[headerSegment.Offset] = (byte)Kind;
            // The length goes high byte first, so 0x0123 writes 0x01 and then 0x23.
            headerSegment.Array[headerSegment.Offset + 1] = (byte)((DataLength & 0xFF00) >> 8);
            headerSegment.Array[headerSegment.Offset + 2] = (byte)(DataLength & 0xFF);
        }
    }
}
