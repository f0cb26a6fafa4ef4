/*
 * Keeps a local int array as the image of the board's user variables and turns reads and writes
 * into TMCL global-parameter commands on bank 2, with the cell number as the type byte, raised
 * through OnCommandEvent. A write sets RAM and then, for EEPROM, stores it. A read first restores
 * from EEPROM when asked, then gets RAM, and updates the image only when the reply's handler runs.
 */
namespace Olfactometer.Evo
{
    /// <summary>
    /// The board's 56 user variables (global parameters of bank 2, cell = type): RAM is set and
    /// read directly, EEPROM by storing to it and restoring from it.
    /// </summary>
    public class EvoMemory : MemoryBase
    {
        public const int CellCount = 56;
        private const byte UserBank = 2;

        public EvoMemory()
        {
            _memory = new int[CellCount];
        }

        public override void WriteCell(int cell, int? value, MemoryLocation memLoc, bool updateImage = true)
        {
            // A null value or a cell that fails CheckAccess sends nothing and leaves the image as
            // it was.
            if (!CheckAccess(cell) || !value.HasValue) return;
            if (updateImage) _memory[cell] = value.Value;
            Send(TMCL_COMMAND.SET_GLOBAL_PARAMETER, cell, value.Value);
            // The store copies whatever RAM holds, so it has to follow the SET for the new value
            // to reach EEPROM.
            if (memLoc == MemoryLocation.EEPROM) Send(TMCL_COMMAND.STORE_GLOBAL_PARAMETER, cell);
        }

        public override void ReadCell(int cell, MemoryLocation memLoc)
        {
            if (!CheckAccess(cell)) return;
            if (memLoc == MemoryLocation.EEPROM) Send(TMCL_COMMAND.RESTORE_GLOBAL_PARAMETER, cell);
            Send(TMCL_COMMAND.GET_GLOBAL_PARAMETER, cell, 0, e =>
            {
                _memory[cell] = e.Reply.Value;
                // The event carries the value cut to one byte; 300 arrives as 44, while the image
                // keeps 300.
                OnMemoryReadEvent(new MemoryReadEventArgs(cell, (byte)e.Reply.Value));
            });
        }

        private void Send(TMCL_COMMAND command, int cell, int value = 0, ActorFeedbackHandler handler = null)
        {
            var cmd = new TMCLCommand { CommandID = command, Type = (byte)cell, MotorOrBank = UserBank, Value = value };
            // With no handler the initiator is null, and CommandQueue passes on no feedback for
            // that command.
            OnCommandEvent(new CommandEventArgs(cmd, handler == null ? null : this, handler));
        }
    }
}
