/*
 * Entry point. Loads settings, restores AllData from DataFile or starts with empty data, then
 * creates the form before gm.Start(), so the form's handlers for GM's events are attached before
 * GM starts.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Gold_Manager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            GlobalSet.LoadSettings();

            GM gm = new GM();
            gm.AllData = File.Exists(MainForm.DataFile) ? XmlHealper.Deserealize<AllData>(MainForm.DataFile) : new AllData();

            MainForm form = new MainForm(gm);
            gm.Start();
            Application.Run(form);
        }
    }
}
