// Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the device's soft keyboard, with the members
// Settings uses. The keyboard takes the bottom 80 pixels of the screen while it is enabled.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel : IDisposable
    {
        private const int PanelHeight = 80;
        private bool enabled;

        public event EventHandler EnabledChanged;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value) return;
                enabled = value;
                if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The part of the screen the keyboard leaves free.
        /// </summary>
        public Rectangle VisibleDesktop
        {
            get
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                if (enabled) area.Height -= PanelHeight;
                return area;
            }
        }

        public void Dispose()
        {
            EnabledChanged = null;
        }
    }
}
