/*
 * Entry point that runs the splash/updater form, plus a language setting chosen from marker files
 * in the sibling start folder.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace miritra
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new Form1());
        }
        /// <summary>
        /// Re-checks the marker files on every read, defaulting to "es". Checks run in order, so
        /// pt.txt wins over en.txt, which wins over es.txt. An exception keeps whatever value was
        /// set before it.
        /// </summary>
        public static string Language
        {
            get
            {
                String lan = "es";
                try
                {
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"../start/es.txt"))
                        lan = "es";
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"../start/en.txt"))
                        lan = "en";
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"../start/pt.txt"))
                        lan = "pt";
                }
                catch (Exception ex)
                {

                }
                return lan;
            }
        }
    }
}
