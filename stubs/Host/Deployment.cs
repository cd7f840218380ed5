// Plain stand-in for the browser plug-in runtime's System.Windows.Deployment, the host that
// FilesystemClient hands its results to. The host itself is not rebuilt: this only gives the
// client the dispatcher it calls.
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>
    /// The running application, with the dispatcher of its UI thread.
    /// </summary>
    public class Deployment
    {
        private static readonly Deployment _current = new Deployment();
        private readonly Dispatcher _dispatcher = new Dispatcher();

        /// <summary>
        /// The running application.
        /// </summary>
        public static Deployment Current
        {
            get { return _current; }
        }

        /// <summary>
        /// The dispatcher through which results reach the caller's callbacks.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }
    }
}
