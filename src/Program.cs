using System;
using System.Windows.Forms;

namespace UsbApp
{
	internal static class Program
	{
		// Run the main window
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
