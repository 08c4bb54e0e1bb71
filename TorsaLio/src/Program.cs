using System;
using System.Windows.Forms;

namespace TorsaLio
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
                // Main closes itself while it is built when the licence check refuses; the start
                // ends there.
                Main main = new Main();
                if (!main.IsDisposed) Application.Run(main);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "TorsaLio");
            }
        }
    }
}
