/*
 * Wraps the FileStream and File operations the updater uses so that any failure comes out as a
 * FileUtilitiesException whose InnerException holds the real cause. The single-byte and
 * repeated-byte writes build a buffer and pass it to the array overload, so all writes are wrapped
 * in one place. Each wrapper catches FileUtilitiesException first and rethrows it unchanged, then
 * wraps every other exception. FileClose and the missing-file cases of FileDelete and
 * GetFileSizeInBytes do nothing instead of failing.
 */
using System;
using System.IO;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public sealed class FileUtils
    {
        /// <summary>
        /// Writes one byte by passing a one-element buffer to the array overload.
        /// </summary>
        public static void FileWrite(FileStream fileHandle, byte b)
        {
            var buffer = new byte[1];

            buffer[0] = b;

            FileWrite(fileHandle, buffer, buffer.Length);
        }

        /// <summary>
        /// Writes the byte count times.
        /// </summary>
        public static void FileWrite(FileStream fileHandle, byte b, int count)
        {
            // For example, b = 0xFF and count = 4 writes FF FF FF FF. A count of 0 writes nothing,
            // and a negative count fails at this allocation, before the wrapping try.
            var buffer = new byte[count];

            for (var i = 0; i < count; i++)
            {
                buffer[i] = b;
            }

            FileWrite(fileHandle, buffer, buffer.Length);
        }

        /// <summary>
        /// Any stream error is rethrown as FileUtilitiesException with the original as
        /// InnerException.
        /// </summary>
        public static void FileWrite(FileStream fileHandle, byte[] buffer, int count)
        {
            try
            {
                fileHandle.Write(buffer, 0, count);
            }
            catch (FileUtilitiesException)
            {
                // Rethrown unchanged so that an exception which is already wrapped does not get
                // wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // Any other error, such as a closed stream or an I/O failure, becomes a
                // FileUtilitiesException with e as InnerException.
                throw(new FileUtilitiesException(e));
            }
        }

        /// <summary>
        /// The byte count is cast to UInt16, so reads of more than 65535 bytes wrap.
        /// </summary>
        public static UInt16 FileRead(FileStream fileHandle, ref byte[] buffer, int offset, int length)
        {
            try
            {
                // Read can return fewer bytes than length, and it returns 0 at the end of the
                // stream, so callers must use the returned count.
                return ((UInt16)fileHandle.Read(buffer, offset, length));
            }
            catch (FileUtilitiesException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw (new FileUtilitiesException(e));
            }
        }

        public static long FileSeek(FileStream fileHandle, int offset, SeekOrigin origin)
        {
            try
            {
                // Returns the new absolute position, so FileSeek(fs, 0, SeekOrigin.End) gives the
                // stream length.
                return fileHandle.Seek(offset, origin);
            }
            catch (FileUtilitiesException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw (new FileUtilitiesException(e));
            }
        }

        public static void FileClose(FileStream fileHandle)
        {
            // A null handle is accepted, so cleanup code can call this when the open failed.
            if (fileHandle != null)
            {
                fileHandle.Close();
            }
        }

        public static FileStream FileCreate(string filenameAndPath)
        {
            try
            {
                // Names without an extension are refused before any file is created.
                if (string.IsNullOrEmpty(Path.GetExtension(filenameAndPath)))
                {
                    // This exception is thrown inside the try, so the general catch below wraps it
                    // and callers always receive a FileUtilitiesException.
                    throw(new Exception("Filename is not valid."));
                }
                // File.Create overwrites a file that already exists and returns it open for
                // writing.
                return (File.Create(filenameAndPath));
            }
            catch (FileUtilitiesException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw(new FileUtilitiesException(e));
            }
        }

        public static void FileDelete(string filenameAndPath)
        {
            try
            {
                if (string.IsNullOrEmpty(filenameAndPath))
                {
                    // An empty or null path is turned into an exception here and then wrapped by
                    // the catch below.
                    throw (new ArgumentNullException(filenameAndPath));
                }
                // Deleting a file that does not exist is a no-op instead of an error.
                if (File.Exists(filenameAndPath))
                {
                    File.Delete(filenameAndPath);
                }
            }
            catch (FileUtilitiesException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw (new FileUtilitiesException(e));
            }
        }

        /// <summary>
        /// Returns 0 for a missing file; sizes beyond uint range wrap.
        /// </summary>
        public static uint GetFileSizeInBytes(string filenameAndPath)
        {
            try
            {
                if (File.Exists(filenameAndPath))
                {
                    var fileInfo = new FileInfo(filenameAndPath);
                    return(uint)(fileInfo.Length);
                }
                return(0);
            }
            catch (FileUtilitiesException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw(new FileUtilitiesException(e));
            }
        }
    }

    public class FileUtilitiesException : Exception
    {
        /// <summary>
        /// Message is always the fixed text passed to the base constructor, so the specific cause
        /// has to be read from InnerException.
        /// </summary>
        public string ErrorMessage
        {
            get { return Message; }
        }

        /// <summary>
        /// The only constructor takes the cause to wrap, so every instance has an InnerException.
        /// </summary>
        public FileUtilitiesException(Exception e)
            : base("FileUtilitiesException", e)
        {
        }
    }
}
