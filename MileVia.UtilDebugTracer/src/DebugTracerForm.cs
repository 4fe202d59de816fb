/*
 * Shows trace lines in a list box that auto-scrolls, holding at most 10000 lines before it is
 * cleared. The menu toggles between holding and following the newest line, switches between solid
 * and 60% opacity, clears the list, or moves the window to 10,10 at 500 by 500. Bounds passed to
 * SetInitializeDimention are applied only when the form is first shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MileVia.UtilDebugTracer
{
    public partial class DebugTracerForm : Form
    {
        public delegate void AppendTextDelegate(string str);
        public delegate void ExitThreadDelegate();

        // This is the maximun # of lines to display.
        const int m_nMaxLinesToDisplay = 10000;

        /// <summary>
        /// Drives both the scroll-to-bottom in AppendLine and the Hold/Release menu text.
        /// </summary>
        private bool m_bAutoScroll = true;
        /// <summary>
        /// Drives both the form's opacity and the Transparent/Solid menu text.
        /// </summary>
        private bool m_bSolid = true;

        // The Initial location and size for this window.
        private Point m_InitialLocation;
        /// <summary>
        /// Stays at its default until SetInitializeDimention is called; the Shown handler applies
        /// it either way.
        /// </summary>
        private Size m_InitialSize;

        public DebugTracerForm()
        {
            InitializeComponent();

            m_StatusLabel.Text = "Display Started: " + DateTime.Now.ToString(@"MM/dd/yyyy HH:mm:ss");
            // Sets the menu captions to match the starting values of the two toggles.
            if (m_bAutoScroll == true)
            {
                holdToolStripMenuItem.Text = "Hold";
            }
            else
            {
                holdToolStripMenuItem.Text = "Release";
            }

            if (m_bSolid)
            {
                transparentToolStripMenuItem.Text = "Transparent";
            }
            else
            {
                transparentToolStripMenuItem.Text = "Solid";
            }
        }

        // Window class style: double-click messages, no close button.
        protected override CreateParams CreateParams
        {
            get
            {
                const int CS_DBLCLKS = 0x0008;
                const int CS_NOCLOSE = 0x0200;
                var baseParams = base.CreateParams;
                // Replaces the base class styles instead of adding to them; CS_NOCLOSE disables
                // the window's close button, so EndDisplay is the intended way to close.
                baseParams.ClassStyle = CS_DBLCLKS | CS_NOCLOSE;
                return baseParams;
            }
        }

        public void AppendLine(string strMessage)
        {
            if (m_listBox.Items.Count >= m_nMaxLinesToDisplay)
            {
                m_listBox.Items.Clear();
            }
            m_listBox.Items.Add(strMessage);
            if (m_bAutoScroll)
            {
                int lastItemIndex = m_listBox.Items.Count - 1;
                // Setting TopIndex to the last item scrolls it into view; while on hold the view
                // stays where the user left it.
                m_listBox.TopIndex = lastItemIndex; // Scroll to the bottom item
            }
        }

        public void EndDisplay()
        {
            Close();
            // ExitThread ends the message loop of the calling thread, so this must run on the
            // form's UI thread.
            Application.ExitThread();
        }

        #region Windows event handlers
        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            m_listBox.Items.Clear();
        }

        private void holdToolStripMenuItem_Click(object sender, EventArgs e)
        {
            m_bAutoScroll = !m_bAutoScroll;
            if (m_bAutoScroll)
            {
                holdToolStripMenuItem.Text = "Hold";
            }
            else
            {
                holdToolStripMenuItem.Text = "Release";
            }
        }

        private void transparentToolStripMenuItem_Click(object sender, EventArgs e)
        {
            m_bSolid = !m_bSolid;
            if (m_bSolid)
            {
                Opacity = 1.0;
                transparentToolStripMenuItem.Text = "Transparent";
            }
            else
            {
                Opacity = 0.6;
                transparentToolStripMenuItem.Text = "Solid";
            }
        }

        private void bringToViewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Bring the window to 10, 10
            Location = new Point(10, 10);
            Size = new System.Drawing.Size(500, 500);
            WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Must be called before the form is shown; the Shown handler then applies these values,
        /// overriding the designer's size.
        /// </summary>
        public void SetInitializeDimention(Point pt, Size size)
        {
            m_InitialLocation = pt;
            m_InitialSize = size;
        }

        private void DebugTracerForm_Shown(object sender, EventArgs e)
        {
            Location = m_InitialLocation;
            Size = m_InitialSize;
        }
        #endregion

        private void DebugTracerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        }
    }
}
