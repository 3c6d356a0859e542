using System;
using System.IO;
using System.Windows.Forms;

namespace GALNONIX.Satmon
{
    static class Program
    {
        /// <summary>
        /// Each argument is a page document (path or URL) to open; without arguments the start
        /// page shipped in config/ is opened.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length == 0)
                args = new[] { Path.Combine(Application.StartupPath, "config", "StartPage.xml") };

            Uri[] pages = new Uri[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Uri url;
                if (!Uri.TryCreate(args[i], UriKind.Absolute, out url))
                    url = new Uri(Path.GetFullPath(args[i]));
                pages[i] = url;
            }

            Application.Run(new MainForm(pages));
        }
    }
}
