using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Quaneren.Plotting
{
    /// <summary>
    /// Handles the queuing of commands to the plotter.
    /// </summary>
    class CommandQueue
    {
        /// <summary>
        /// The command wait handler.
        /// </summary>
        object _commandLock = new object();

        /// <summary>
        /// The command queue.
        /// </summary>
        Queue<string> _commands = new Queue<string>();

        /// <summary>
        /// Gets an event that is set when at least one command is waiting to be dequeued.
        /// </summary>
        public EventWaitHandle CommandReady = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Dequeues a command from the queue.
        /// </summary>
        public string Dequeue()
        {
            string command = "";

            lock (_commandLock)
            {
                // Queue<T>.Dequeue throws InvalidOperationException when the queue is empty, so
                // callers should only dequeue after CommandReady has been seen set.
                command = _commands.Dequeue();
                // The reset happens inside the lock so a concurrent Enqueue cannot set the event
                // between the count check and the reset and leave it cleared while a command
                // waits.
                if (_commands.Count == 0)
                    CommandReady.Reset();
            }

            return command;
        }

        public void Enqueue(string command)
        {
            lock (_commandLock)
            {
                _commands.Enqueue(command);
                CommandReady.Set();
            }
        }
    }
}
