/*
 * Starts the installer: enables visual styles, then runs the form until it closes.
 */
using System;
using System.Windows.Forms;

namespace AstroLog2Ins
{
	sealed class Program
	{
		/// <summary>
		/// Точка входа.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
	}
}
