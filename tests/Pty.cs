/*
 * Makes a Linux pseudo-terminal look like a serial port to the code under test. The constructor
 * opens the master end, gets and opens the slave end, and places a symbolic link to the slave
 * under the given port name in the working folder. Read and Write act on the master end, so the
 * test plays the device. Dispose closes both ends and removes the link.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DeviceFirmwareUpdaterPC.Tests
{
    /// <summary>
    /// A pseudo-terminal linked as a COM port in the working folder. The test holds both ends, so
    /// the port has nothing behind it until the test reads and writes the master end.
    /// </summary>
    internal sealed class Pty : IDisposable
    {
        private readonly int _master;
        private readonly int _slave;
        private readonly string _port;

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

        public Pty(string port)
        {
            // Read and write access, without making the terminal the process's controlling
            // terminal.
            const int readWriteNoControllingTerminal = 2 | 0x100;
            _port = port;
            _master = posix_openpt(readWriteNoControllingTerminal);
            // grantpt and unlockpt must succeed before the slave end can be opened.
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("no pseudo-terminal");
            }
            var terminal = Marshal.PtrToStringAnsi(ptsname(_master));
            // Keeping the slave open holds the pseudo-terminal up while the code under test opens
            // and closes the port.
            _slave = open(terminal, readWriteNoControllingTerminal);
            // symlink does not replace an existing file, so any file already at the port name is
            // removed first.
            File.Delete(port);
            symlink(terminal, port);
        }

        public byte[] Read(int count)
        {
            var data = new byte[count];
            // read can return fewer bytes than asked for, so the loop keeps reading until count
            // bytes have arrived.
            for (var done = 0; done < count;)
            {
                var chunk = new byte[count - done];
                var got = (int)read(_master, chunk, (IntPtr)chunk.Length);
                // A return of 0 or less means the end was closed or the read failed, and the loop
                // would otherwise never finish.
                if (got <= 0)
                {
                    throw new IOException("pseudo-terminal closed");
                }
                Array.Copy(chunk, 0, data, done, got);
                done += got;
            }
            return data;
        }

        public void Write(params byte[] data)
        {
            // The number of bytes written is not checked.
            write(_master, data, (IntPtr)data.Length);
        }

        public void Dispose()
        {
            close(_slave);
            close(_master);
            File.Delete(_port);
        }
    }
}
