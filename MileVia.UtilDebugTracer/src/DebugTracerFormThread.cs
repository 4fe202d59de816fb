using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MileVia.UtilDebugTracer
{
    /// <summary>
    /// Runs a DebugTracerForm on its own STA thread with a message loop. Other threads reach the
    /// form only through Invoke.
    /// </summary>
    public class DebugTracerFormThread
    {
        private DebugTracerForm m_DisplayWindow = null;
        private Thread m_DisplayThread = null;

        // Set once the form is shown, or once creating it failed
        private ManualResetEvent m_DisplayReadyEvent = new ManualResetEvent(false);

        private string m_strCaption;
        private Point m_Location;
        private Size m_Size;

        /// <summary>
        /// Starts the display thread and returns once its window is shown (or failed to open, in
        /// which case ActiveAndVisible stays false).
        /// </summary>
        public static DebugTracerFormThread CreateDisplay(string strCaption, Point location, Size size)
        {
            DebugTracerFormThread formThread = new DebugTracerFormThread();
            formThread.m_strCaption = strCaption;
            formThread.m_Location = location;
            formThread.m_Size = size;

            formThread.m_DisplayThread = new Thread(new ThreadStart(formThread.DisplayThread));
            formThread.m_DisplayThread.SetApartmentState(ApartmentState.STA);
            formThread.m_DisplayThread.IsBackground = true;
            formThread.m_DisplayThread.Start();
            formThread.m_DisplayReadyEvent.WaitOne();
            return formThread;
        }

        private void DisplayThread()
        {
            try
            {
                m_DisplayWindow = new DebugTracerForm();
                m_DisplayWindow.Text = m_strCaption;
                m_DisplayWindow.SetInitializeDimention(m_Location, m_Size);
                m_DisplayWindow.Shown += delegate { m_DisplayReadyEvent.Set(); };
                Application.Run(m_DisplayWindow);
            }
            catch (Exception)
            {
                // No display can be opened; the tracer keeps logging without a window.
                m_DisplayWindow = null;
            }
            m_DisplayReadyEvent.Set();
        }

        public DebugTracerForm DisplayWindow { get { return m_DisplayWindow; } }

        public bool ActiveAndVisible
        {
            get
            {
                DebugTracerForm form = m_DisplayWindow;
                return form != null && form.IsHandleCreated && !form.IsDisposed && form.Visible;
            }
        }

        public void DisplayMessage(string strMessage)
        {
            DebugTracerForm form = m_DisplayWindow;
            if (form != null && form.IsHandleCreated && !form.IsDisposed)
            {
                form.Invoke(new DebugTracerForm.AppendTextDelegate(form.AppendLine), strMessage);
            }
        }

        /// <summary>
        /// Closes the window on its own thread and waits for the thread to end.
        /// </summary>
        public void Terminate()
        {
            DebugTracerForm form = m_DisplayWindow;
            if (form != null && form.IsHandleCreated && !form.IsDisposed)
            {
                form.Invoke(new DebugTracerForm.ExitThreadDelegate(form.EndDisplay));
            }
            if (m_DisplayThread != null)
            {
                m_DisplayThread.Join();
                m_DisplayThread = null;
            }
        }
    }
}
