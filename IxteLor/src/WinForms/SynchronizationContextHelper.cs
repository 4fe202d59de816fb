using System.Threading;

namespace IxteLor.WinForms
{
    /// <summary>
    /// Helper Class for <see cref="SynchronizationContext"/>.
    /// </summary>
    public class SynchronizationContextHelper
    {
        /// <summary>
        /// The Thread of the User Interface(UI).
        /// </summary>
        private static Thread uiThread;

        /// <summary>
        /// The <see cref="SynchronizationContext"/> of the User Interface(UI).
        /// </summary>
        private static SynchronizationContext uiSyncContext;

        /// <summary>
        /// Gets the <see cref="SynchronizationContext"/> of the User Interface(UI).
        /// </summary>
        public static SynchronizationContext UISyncContext
        {
            get { return uiSyncContext; }
        }

        /// <summary>
        /// Gets the Thread of the User Interface(UI).
        /// </summary>
        public static Thread UIThread
        {
            get { return uiThread; }
        }

        /// <summary>
        /// Initializes the <see cref="SynchronizationContextHelper"/>.
        /// </summary>
        /// <param name="userInterfaceThread">The Thread of the User Interface(UI).</param>
        /// <param name="userInterfaceSynchronizationContext">The <see cref="SynchronizationContext"/> of the User Interface(UI).</param>
        public static void Init(Thread userInterfaceThread, SynchronizationContext userInterfaceSynchronizationContext)
        {
            // Both values must come from the UI thread itself, typically before the message loop
            // starts; until Init runs, UIThreadWinFormsAttribute throws.
            uiThread = userInterfaceThread;
            // The two fields are assigned separately without synchronization, so Init should run
            // once at startup, before any worker threads read them.
            uiSyncContext = userInterfaceSynchronizationContext;
        }
    }
}
