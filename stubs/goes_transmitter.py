#!/usr/bin/env python3
"""Stand-in GOES transmitter (G5 or G6) on a pseudo-terminal linked as COMn in the working folder.

The program opening the port is power-on and closing it is power-off. At power-on the transmitter
writes its boot banner; a CR within about 2 s finds its application, which answers a CR with a
prompt and VER with its serial number and firmware version. Otherwise its bootloader asks for an
upload, framed as the program's Protocol frames it (kind, length low byte first, payload, 16-bit
sum of those bytes low byte first), and writes the load address (4 bytes, high byte first) and the
data it received to the output file.

    goes_transmitter.py COM3 --device-id G61 --firmware 2.3 --output received.bin
"""
import argparse
import os
import select
import signal
import sys
import time
import tty

START_UPLOAD, MORE_PROGRAM_DATA, PROGRAM_DATA_OK, LAST_PROGRAM_DATA = b'>:;='


class PoweredOff(Exception):
    """The program closed the port."""


def powered_on(master):
    """True while the program holds the port open: the master side sees no hang-up."""
    return not any(event & select.POLLHUP for _, event in poll(master, 0))


def poll(master, timeout_ms):
    poller = select.poll()
    poller.register(master, select.POLLIN)
    return poller.poll(timeout_ms)


def read(master, count, timeout):
    """Reads count bytes, or fewer when timeout seconds pass first."""
    data = b''
    deadline = time.monotonic() + timeout
    while len(data) < count:
        left = deadline - time.monotonic()
        events = poll(master, max(0, int(left * 1000))) if left > 0 else []
        if not events:
            return data
        if events[0][1] & select.POLLHUP and not events[0][1] & select.POLLIN:
            raise PoweredOff()
        try:
            data += os.read(master, count - len(data))
        except OSError:
            raise PoweredOff()
    return data


def frame(kind, payload=b''):
    body = bytes([kind, len(payload) & 0xFF, len(payload) >> 8]) + payload
    checksum = sum(body) & 0xFFFF
    return body + bytes([checksum & 0xFF, checksum >> 8])


def read_frame(master):
    header = read(master, 3, 10)
    if len(header) < 3:
        raise ValueError('no reply from the program')
    length = header[1] | header[2] << 8
    payload = read(master, length, 5)
    checksum = read(master, 2, 5)
    if len(payload) < length or len(checksum) < 2:
        raise ValueError('short reply from the program')
    if sum(header + payload) & 0xFFFF != checksum[0] | checksum[1] << 8:
        raise ValueError('wrong checksum in the reply')
    return header[0], payload


def application(master, args):
    """Echoes what is typed; answers CR with the prompt and VER with the device information."""
    line = b''
    while True:
        byte = read(master, 1, 3600)
        if args.silent_application or not byte:
            continue
        if byte != b'\r':
            os.write(master, byte)
            line += byte
            continue
        if line.strip().upper() == b'VER':
            os.write(master, ('\r\nSerial Number: %s\r\nModel: %s\r\nFirmware Version: %s RELEASE\r\n'
                              'Boot Code Version: %s\r\nStatus: OK\r\n' % (
                                  args.serial, 'G6' if args.device_id == 'G61' else 'G5', args.firmware,
                                  args.boot_code)).encode())
        os.write(master, b'\r\n>')
        line = b''


def bootloader(master, args):
    """Asks for an upload, takes the blocks until the last one, and records what came."""
    version, revision = (int(part) for part in args.boot_code.split('.'))
    os.write(master, frame(START_UPLOAD, bytes([version, revision, 0x04, 0x05, 1])
                           + args.device_id.encode() + b'\0'))
    kind, payload = read_frame(master)
    if kind != START_UPLOAD or len(payload) != 4:
        raise ValueError('unexpected reply to StartUpload: %r' % bytes([kind]))
    data = bytearray()
    while kind != LAST_PROGRAM_DATA:
        more = frame(MORE_PROGRAM_DATA)
        os.write(master, more[:1])
        time.sleep(args.pause_ms / 1000)
        os.write(master, more[1:])
        kind, block = read_frame(master)
        if kind not in (MORE_PROGRAM_DATA, LAST_PROGRAM_DATA):
            raise ValueError('unexpected reply to MoreProgramData: %r' % bytes([kind]))
        data += block
    os.write(master, frame(PROGRAM_DATA_OK))
    with open(args.output, 'wb') as received:
        received.write(payload + data)
    print('received %d bytes at 0x%s' % (len(data), payload.hex()), file=sys.stderr)
    read(master, 1, 3600)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('port', help='the name to link, e.g. COM3')
    parser.add_argument('--device-id', default='G61', choices=['G5', 'G61'])
    parser.add_argument('--firmware', default='2.3', help='application firmware version')
    parser.add_argument('--boot-code', default='2.4', help="boot code version X.Y, without a '1'")
    parser.add_argument('--serial', default='12345')
    parser.add_argument('--output', default='received.bin', help='file for the uploaded image')
    parser.add_argument('--silent-application', action='store_true', help='the application never answers')
    parser.add_argument('--pause-ms', type=int, default=0,
                        help='pause after the kind byte of each MoreProgramData frame, in ms')
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.port):
        os.remove(args.port)
    os.symlink(os.ttyname(slave), args.port)
    os.close(slave)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        while True:
            while not powered_on(master):
                time.sleep(0.05)
            try:
                time.sleep(0.5)
                os.write(master, ('\r\nGOES transmitter\r\nboot code version: %s\r\n' % args.boot_code).encode())
                if read(master, 1, 2) == b'\r':
                    if not args.silent_application:
                        os.write(master, b'\r\n>')
                    application(master, args)
                else:
                    bootloader(master, args)
            except PoweredOff:
                pass
            except (ValueError, OSError) as error:
                print('transmitter: %s' % error, file=sys.stderr)
            while powered_on(master):
                time.sleep(0.05)
    finally:
        os.remove(args.port)


if __name__ == '__main__':
    main()
