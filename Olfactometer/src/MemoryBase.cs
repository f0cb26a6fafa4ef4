using System;
using System.Linq;
using log4net;
using System.Runtime.Serialization.Json;

namespace Olfactometer
{
    /// <summary>
    /// Base class for memory access. Defines an interface to access the memory and
    /// to receive a read event which is, for instance, used to forward the program
    /// when autoincrement is set in TMCM.
    /// </summary>
    /// <seealso cref="Olfactometer.IActor" />
    public abstract class MemoryBase : IActor
    {
        /// <summary>
        /// Logger
        /// </summary>
        protected static readonly ILog Logger = LogManager.GetLogger("MemoryBase");

        /// <summary>
        /// Event handler for read events
        /// </summary>
        public event EventHandler<MemoryReadEventArgs> MemoryReadEvent;

        /// <summary>
        /// Memory
        /// </summary>
        protected int[] _memory;

        /// <summary>
        /// Size of memory
        /// </summary>
        public int MemorySize
        {
            // An unallocated memory reports size 0 instead of throwing.
            get { if (_memory != null) return _memory.Length; return 0; }
        }
        /// <summary>
        /// indexer for this class. 
        /// </summary>
        /// <param name="idx"></param>
        public int? this[int idx]
        {
            get
            {
                // Out-of-range or unallocated access gives null rather than an exception;
                // CheckAccess logs the error.
                if(CheckAccess(idx))
                    return _memory[idx];
                return null;
            }
            set
            {
                // Indexer writes always go to RAM with the default updateImage; invalid indexes
                // are dropped silently apart from the log entry.
                if (CheckAccess(idx))
                    WriteCell(idx, value, MemoryLocation.RAM);
            }
        }
        /// <summary>
        /// write cell to memory
        /// </summary>
        /// <param name="cell">cell index</param>
        /// <param name="value">content</param>
        /// <param name="memLoc">memory to write to</param>
        /// <param name="updateImage">just write into the RAM image, no persistent memory?</param>
        public abstract void WriteCell(int cell, int? value, MemoryLocation memLoc,
            bool updateImage = true);
        /// <summary>
        /// read cell from memory
        /// </summary>
        /// <param name="cell">cell index</param>
        /// <param name="memLoc">memory location to read from</param>
        public abstract void ReadCell(int cell, MemoryLocation memLoc);

        /// <summary>
        /// Raised the memory read event
        /// </summary>
        /// <param name="e">event arguments</param>
        protected virtual void OnMemoryReadEvent(MemoryReadEventArgs e)
        {
            // The handler is read twice, so a handler removed on another thread between the check
            // and the call can cause a NullReferenceException.
            if (MemoryReadEvent != null)
                MemoryReadEvent(this, e);
        }

        /// <summary>
        /// Public command event from actor interface
        /// </summary>
        public event EventHandler<CommandEventArgs> CommandEvent;
        /// <summary>
        /// Raise the command event
        /// </summary>
        /// <param name="e">event argument including command received</param>
        protected void OnCommandEvent(CommandEventArgs e)
        {
            if (CommandEvent != null)
                CommandEvent(this, e);
        }
        /// <summary>
        /// Check if the address to access is out of an acceptable reach
        /// </summary>
        /// <param name="idx">idx to access</param>
        /// <returns>true if within the limit, false otherwise</returns>
        protected bool CheckAccess(int idx)
        {
            // The valid range is 0 to Length - 1; a null memory rejects every index.
            if (_memory != null && idx >= 0 && idx < _memory.Length)
            {
                return true;
            }
            else
            {
                Logger.Error(string.Format("access to invalid memory cell {0}", idx));
                return false;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected MemoryBase()
        {
        }

    }

    /// <summary>
    /// Read event args
    /// </summary>
    public class MemoryReadEventArgs : EventArgs
    {
        /// <summary>
        /// Cell being read
        /// </summary>
        public readonly int Cell;
        /// <summary>
        /// Content being read from the memory
        /// </summary>
        public readonly byte Content;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cell">cell being read</param>
        /// <param name="content">content of this cell</param>
        public MemoryReadEventArgs(int cell, byte content)
        {
            this.Cell = cell;
            this.Content = content;
        }
    }
}
