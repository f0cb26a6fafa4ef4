using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Olfactometer
{
    /// <summary>
    /// Base class for message events
    /// </summary>
    public class EvoMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Message being raised
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Is this an error message?
        /// </summary>
        public bool IsError { get; set; }
        /// <summary>
        /// Is this a success message?
        /// </summary>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Additional user data
        /// </summary>
        public object UserData { get; set; }
    }
    /// <summary>
    /// TMCLStructure abstract base class
    /// </summary>
    public abstract class TMCLStructure
    {
        //! Union of structure and byte array, so it can be referenced properly
        protected byte[] _rawData;
        /// <summary>
        /// Constructor
        /// </summary>
        protected TMCLStructure() { _rawData = new byte[9]; }

        /// <summary>
        /// Packed data, use to send out message
        /// </summary>
        public byte[] Packed
        {
            get
            {
                // The checksum is recomputed on every read, so callers never need to update byte 8
                // after changing a field.
                _rawData[8] = ComputeChecksum();
                return _rawData;
            }
            set
            {
                // The array is kept by reference, not copied; later changes by the caller show up
                // in this message.
                if (value.Length != 9) throw new System.ArgumentException("array with invalid length provided.");
                _rawData = value;
            }

        }
        /// <summary>
        /// Module address byte
        /// </summary>
        public byte Module
        {
            get { return _rawData[ModuleIndex]; }
            set { _rawData[ModuleIndex] = value; }
        }

        /// <summary>
        /// Command ID
        /// </summary>
        public TMCL_COMMAND CommandID
        {
            get { return (TMCL_COMMAND)_rawData[CommandIndex]; }
            set { _rawData[CommandIndex] = (byte)value; }
        }
        /// <summary>
        /// Command byte index
        /// </summary>
        protected int CommandIndex { get; set; }
        /// <summary>
        /// Module byte index
        /// </summary>
        protected int ModuleIndex { get; set; }

        /// <summary>
        /// Value
        /// </summary>
        public int Value
        {
            // Bytes 4 to 7 hold the value most significant byte first, so they are reversed for
            // the little-endian BitConverter. Example: bytes 00 00 01 2C read as 300.
            get { return BitConverter.ToInt32(_rawData.Skip(4).Take(sizeof(int)).Reverse().ToArray(), 0); }
            // sizeof(int) is 4 here, the same start offset the getter uses; the reversal writes
            // the value big-endian.
            set { BitConverter.GetBytes(value).Reverse().ToArray().CopyTo(_rawData, sizeof(int)); }
        }
        /// <summary>
        /// Verify CheckSum
        /// </summary>
        /// <returns></returns>
        public bool HasValidChecksum() 
        {
            byte expectedChecksum = ComputeChecksum();
            return _rawData[8] == expectedChecksum;
        }
        /// <summary> 
        /// Compute checksum
        /// </summary>
        /// <returns></returns>
        public byte ComputeChecksum()
        {
            // The checksum is the sum of bytes 0 to 7 modulo 256, since byte addition wraps.
            // Example: bytes 01 06 00 00 00 00 01 2C give 0x34.
            byte checksum = 0;
            for (int i = 0; i < _rawData.Length - 1; i++)
            {
                checksum += _rawData[i];
            }
            return checksum;
        }
        /// <summary>
        /// String representation
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Enum.GetName returns null for a byte with no matching TMCL_COMMAND, hence the
            // fallback text.
            string cmd = Enum.GetName(typeof(TMCL_COMMAND), _rawData[CommandIndex]);
            if (cmd == null)
                cmd = "UNKNOWN";
            // The value is printed twice, once as eight hex digits and once as a decimal.
            return String.Format("{0}=[0x{1:X2}:0x{2:X2}:0x{3:X2}:0x{4:X2}:0x{5:X8}/{6}-{7}]",
                this.GetType().Name, _rawData[0], _rawData[1], _rawData[2], _rawData[3], Value, Value, cmd);
        }

        public static readonly byte MainboardModuleAddr = 0x01;
        public static readonly byte EncoderModuleAddr = 0x03;
    }
    /// <summary>
    /// Command message structure for TMCL
    /// </summary>
    public class TMCLCommand : TMCLStructure
    {
        /// <summary>
        /// Constructor, compute indexes of fields
        /// </summary>
        public TMCLCommand()
        {
            // The module byte is written before the indexes are set, so it relies on ModuleIndex
            // still being 0 at that point.
            Module = MainboardModuleAddr;
            ModuleIndex = 0;
            CommandIndex = 1;
        }

        /// <summary>
        /// Type byte, instruction selection for operation, usually read or write
        /// </summary>
        public byte Type
        {
            get { return _rawData[2]; }
            set { _rawData[2] = value; }
        }

        /// <summary>
        /// Bank or motor number byte
        /// </summary>
        public byte MotorOrBank
        {
            get { return _rawData[3]; }
            set { _rawData[3] = value; }
        }
    }
    /// <summary>
    /// Reply message structure for TMCL
    /// </summary>
    public class TMCLReply : TMCLStructure
    {
        /// <summary>
        /// Constructor, compute indexes of fields
        /// </summary>
        public TMCLReply()
        {
            // In a reply the fields sit at other positions than in a command: reply address at 0,
            // module at 1, status at 2, command at 3.
            ModuleIndex = 1;
            CommandIndex = 3;
        }
        /// <summary>
        /// Checks if this request matches the given request (header only)
        /// </summary>
        public bool Matches(TMCLCommand cmd)
        {
            // Only module and command are compared, so two requests with the same header but
            // different type or value cannot be told apart.
            return cmd.Module == Module && cmd.CommandID == CommandID;
        }
        /// <summary>
        /// Reply address
        /// </summary>
        public byte ReplyAddres
        {
            get { return _rawData[0]; }
            set { _rawData[0] = value; }
        }

        /// <summary>
        /// TMCL Status
        /// </summary>
        public TMCL_STATUS Status
        {
            get { return (TMCL_STATUS)_rawData[2]; }
            set { _rawData[2] = (byte)value; }
        }
    }
}
