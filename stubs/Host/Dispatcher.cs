// Plain stand-in for the browser plug-in runtime's UI dispatcher, System.Windows.Threading.Dispatcher.
// It runs the queued calls on a thread of its own, one at a time in the order queued.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// Queues calls and runs them in order on the dispatcher's own thread.
    /// </summary>
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Queues a call of the delegate with the arguments. It never runs on the caller's stack.
        /// </summary>
        public void BeginInvoke(Delegate method, params Object[] args)
        {
            _queue.Add(delegate { method.DynamicInvoke(args); });
        }

        private void Run()
        {
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                action();
            }
        }
    }
}
