/*
 * Hosts the queue-reading service as a console process. Win32 calls first hide the console window,
 * and then a ServiceHost for QueueService is opened. The main thread then blocks until a line is
 * read from standard input. On exit the host is aborted if it has faulted and closed otherwise.
 * Any exception during startup or shutdown is logged, and then Main returns.
 */
using FileLogger;
using MSMQEmailService_Belverex.Repository;
using MSMQEmailService_Belverex.Utility;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace MSMQEmailService_Belverex
{
    /// <summary>
    /// Class to start WCF 
    /// </summary>
    public class Program
    {
        private static readonly FileLogger.FileLogger Logger = FileLogger.FileLogger.SingleInstance;

        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Win32 nCmdShow values for ShowWindow: 0 hides the window and 5 shows it.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Main method 
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            try
            {
                #region Hide console-window when start WCF wervice

                var windowHandle = GetConsoleWindow();
                ShowWindow(windowHandle, SW_HIDE);

                #endregion
                ServiceHost qHost = new ServiceHost(typeof(QueueService));
                qHost.Faulted += new EventHandler(host_Faulted);
                qHost.Open();
                Logger.LogMessage("Serivce Start", FileLogger.MessageType.Info);

                Console.WriteLine("The service is ready");
                Console.WriteLine("Press <ENTER> to terminate the service");
                // Blocks only the main thread; the opened host keeps receiving queue messages on
                // its own threads until Enter is pressed.
                Console.ReadLine();
                if (qHost != null)
                {
                    // Calling Close on a faulted communication object throws, so a faulted host is
                    // aborted instead.
                    if (qHost.State == CommunicationState.Faulted)
                        qHost.Abort();
                    else
                        qHost.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex.Message, FileLogger.MessageType.Error);
            }

        }

        static void host_Faulted(object sender, EventArgs e)
        {

        }
    }
}
