using System;
using System.Windows.Forms;

namespace MeltaVio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Add the event handler for handling UI thread exceptions to the event.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            // Set the unhandled exception mode to force all Windows Forms errors to go through
            // our handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Add the event handler for handling non-UI thread exceptions to the event. 
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Visual styles and the text-rendering default have to be set before the first window
            // is created, because SetCompatibleTextRenderingDefault throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
			// The form is constructed inside the try, so a failure in the MainForm constructor is
			// also logged here rather than ending the process unreported.
			try
			{
				Application.Run(new MainForm());
			}
			catch (Exception ex)
			{
				ErrorMessage.Write(ex);
			}
		}

        /// <summary>
        /// Logs the UI-thread exception and then shuts the application down instead of letting it
        /// continue.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs t)
        {
            ErrorMessage.Write(t.Exception);
            Application.Exit();
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ErrorMessage.Write((Exception)e.ExceptionObject);
            Application.Exit();
        }
	}
}
