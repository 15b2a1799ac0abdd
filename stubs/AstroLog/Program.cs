// Stand-in for AstroLog 2.0, which is not in this code: the installer writes it as AstroLog.exe
// and starts it. It only opens a window that names itself and the file it was given.
using System;
using System.Windows.Forms;

namespace AstroLog
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Form form = new Form();
			form.Text = "AstroLog 2.0" + (args.Length > 0 ? " - " + args[0] : "");
			Application.Run(form);
		}
	}
}
