using System;
using System.Windows.Forms;
using AutoUpdateHelper;

namespace Example
{
    /// <summary>
    /// How an application uses the library. Run as
    /// Example.exe "&lt;name and version&gt;" "&lt;changelog&gt;" "&lt;update archive URL&gt;"
    /// it announces that release first; with no arguments it only opens its main window.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length == 3)
            {
                // Whatever tells the application of a new release fills these in.
                AutoUpdateHelper.AutoUpdateHelper.ProductNameVersion = args[0];
                AutoUpdateHelper.AutoUpdateHelper.Changelog = args[1];
                AutoUpdateHelper.AutoUpdateHelper.UpdateFileUrl = args[2];
                // Download! ends this process once the helper has started.
                using (var popup = new Form_NewVersionAvailable())
                {
                    popup.ShowDialog();
                }
            }
            Application.Run(new Form { Text = Application.ProductName + " " + Application.ProductVersion });
        }
    }
}
