/*
 * Shared helpers for the test classes. They locate the stubs folder, start the fake wow process,
 * and poll a condition while pumping the Windows Forms message loop. They also read private fields
 * by reflection, reset settings, show a MainForm, and build characters and a one-path AllData
 * tree. The assembly attribute turns off parallel runs, since the tests share settings.xml, the
 * GlobalSet statics and the data file on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Gold_Manager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoldManager.Tests
{
    static class Helpers
    {
        public static string Stubs
        {
            get
            {
                // Walks up from the test binary folder until a directory holding stubs is found.
                // If there is none up to the root, Path.GetDirectoryName returns null and
                // Path.Combine throws.
                string dir = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs");
            }
        }

        //Запускает stubs/wow (под другим именем - его копию)
        public static Process StartWow(string name, params string[] args)
        {
            string exe = Path.Combine(Stubs, "wow");
            // Any other name gets a copy in the temp folder, so the process runs under that name,
            // as the PID filtering test needs.
            if (name != "wow")
            {
                string copy = Path.Combine(Path.GetTempPath(), name);
                File.Copy(exe, copy, true);
                exe = copy;
            }
            // Standard input is redirected so that tests can send commands to the stub, such as
            // the coppers line in ScanTests.
            return Process.Start(new ProcessStartInfo(exe, string.Join(" ", args)) { UseShellExecute = false, RedirectStandardInput = true });
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds. Pending window messages are
            // pumped on each pass so form timers and handlers can run on this thread. The final
            // Assert reports a timeout.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public static T Field<T>(object obj, string name)
        {
            // Only finds instance fields declared on the object's runtime type. A wrong name makes
            // GetField return null and the call throw.
            return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        //Настройки по умолчанию, без проверки обновлений
        public static void FreshSettings()
        {
            File.Delete("settings.xml");
            GlobalSet.LoadSettings();
            GlobalSet.Settings.checkUpdates = false;
        }

        public static MainForm ShowForm(GM gm)
        {
            var form = new MainForm(gm);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// GuildUpdateTS is set to the same time as UpdateTS, so guild and character timestamps
        /// start equal.
        /// </summary>
        public static Character NewCharacter(string name, Factions fraction, long coppers, DateTime updated, string guild = null, long guildCoppers = 0)
        {
            return new Character
            {
                Name = name,
                Fraction = fraction,
                Copers = coppers,
                UpdateTS = updated,
                GuildUpdateTS = updated,
                Guild = guild == null ? null : new GuildInfo { Name = guild, Coppers = guildCoppers }
            };
        }

        /// <summary>
        /// Builds one account with one WoW account, one server and the given characters. The List
        /// copies the array, so tests may add more characters later.
        /// </summary>
        public static AllData NewData(DateTime now, string bnetId, string wowAccount, string server, params Character[] characters)
        {
            var data = new AllData { LocalTime = now };
            var wowacc = new WowAccount { Name = wowAccount };
            wowacc.Servers.Add(new Server { Name = server, Characters = new System.Collections.Generic.List<Character>(characters) });
            var acc = new Account { BNetIdEmail = new BNetIdEmail(bnetId) };
            acc.WowAccounts.Add(wowacc);
            data.Accounts.Add(acc);
            return data;
        }
    }
}
