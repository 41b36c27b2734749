using System;
using System.Windows.Forms;

namespace Desktop
{
    public static class Program
    {
        /// <summary>
        /// The first argument, when given, is a ROM path opened before the window shows.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var mainForm = new WelranoForm1();
            if (args.Length > 0) mainForm.OpenRom(args[0]);
            Application.Run(mainForm);
        }
    }
}
