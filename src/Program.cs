/*
 * Starts the Windows Forms application with Form1 and holds the delivery rows shared by the form's
 * worker and its UI handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WindowsClient
{
    static class Program
    {
        /// <summary>
        /// Shared across threads: bw_DoWork refills it, and the form's UI-thread handlers read and
        /// update it.
        /// </summary>
        public static List<DeliveryData> DeliveryData = new List<DeliveryData>();
        public static bool IsSendAdress=false;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

    }
}
