/*
 * Actors publish device commands through CommandEvent, and Device routes them to its command
 * queue.
 */
using Olfactometer.Data;

namespace Olfactometer.Base
{
    public interface IActor
    {
        public event EventHandler<CommandEventArgs> CommandEvent;

    }
}
