/*
 * Pairs a version byte and a revision byte that cannot change after construction, and formats them
 * as "version.revision". For example, 2 and 10 give "2.10".
 */
namespace DeviceFirmwareUpdaterPC.Messages.Record
{
    public class BootCodeVersion
    {
        public BootCodeVersion(byte version, byte revision)
        {
            Version = version;
            Revision = revision;
        }

        public byte Version
        {
            get;
            private set;
        }

        public byte Revision
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return Version + "." + Revision;
        }        
    }
}
