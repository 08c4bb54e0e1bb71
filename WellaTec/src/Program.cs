using System;
using System.Windows.Forms;

namespace WellaTec
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            try
            {
                // Without a licence the form closes itself while it is built; the start ends there.
                WellaTec ticker = new WellaTec();
                if (!ticker.IsDisposed) Application.Run(ticker);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "WellaTec");
            }
        }
    }
}
