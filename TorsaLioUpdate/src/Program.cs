using System;
using System.Windows.Forms;

namespace TorsaLioUpdate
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
                Application.Run(new TorsaLioUpdate());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "TorsaLio Update");
            }
        }
    }
}
