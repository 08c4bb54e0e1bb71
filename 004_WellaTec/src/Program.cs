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
                Application.Run(new WellaTec());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "WellaTec");
            }
        }
    }
}
