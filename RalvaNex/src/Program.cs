/*
 * Entry point that runs the RalvaNex form and shows any exception escaping its message loop in a
 * message box.
 */
using System;
using System.Windows.Forms;

namespace RalvaNex
{
    internal static class Program
    {
        [MTAThread]
        static void Main()
        {
            // Show the main program
            try
            {
                Application.Run(new RalvaNex());
            }
            catch (Exception eError)
            {
                MessageBox.Show(eError.Message, "RalvaNex");
            }
        }
    }
}
