/*
 * Drives MainForm through its private list views and menu items, reached by reflection. It checks
 * displayed totals, deletion, clipboard copy, e-mail editing, saved window geometry and settings
 * loading. Rows flattens each list item into its non-empty trimmed subitem texts joined by spaces,
 * so a row reads as name and gold. Delete selects a row, sends the list a context-menu message and
 * clicks the delete item. Several steps reread MainForm.DataFile or settings.xml to prove the
 * changes were written to disk.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Gold_Manager;
using Xunit;
using static GoldManager.Tests.Helpers;

namespace GoldManager.Tests
{
    public class MainWindowTests
    {
        static string[] Rows(ListView list)
        {
            // Blank subitems are dropped, so rows with empty columns still compare as short
            // strings.
            return list.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text.Trim()).Where(t => t != ""))).ToArray();
        }

        static void Delete(MainForm form, ListView list, string text)
        {
            list.Items.Cast<ListViewItem>().First(i => i.Text.Trim() == text).Selected = true;
            // WM_CONTEXTMENU, как от правой кнопки мыши
            var message = Message.Create(list.Handle, 0x007B, list.Handle, new IntPtr(-1));
            // WndProc is protected, so reflection hands the message to the list as if Windows had
            // sent it.
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { message });
            Field<ToolStripMenuItem>(form, "delItem").PerformClick();
        }

        [Fact]
        public void WindowShowsServerTotalsPerFactionDeletesAndKeepsItsPlace()
        {
            FreshSettings();
            DateTime now = DateTime.Now;
            // The lists show gold as coppers divided by 10000, so 1000000 shows as 100. Realm S
            // for Alliance is A 100 + B 200 + guild G 50 once + D 300 = 650, and H's 400 is Horde.
            AllData data = NewData(now, "id", "WoW1", "S",
                NewCharacter("A", Factions.Alliance, 1000000, now, "G", 500000),
                NewCharacter("B", Factions.Alliance, 2000000, now, "G", 500000),
                NewCharacter("H", Factions.Horde, 4000000, now));
            data.Accounts[0].WowAccounts[0].Servers.Add(new Server { Name = "T" });
            data.Accounts[0].WowAccounts[0].Servers[1].Characters.Add(NewCharacter("C", Factions.Alliance, 1000000, now));
            data.Accounts.AddRange(NewData(now, "id2", "WoW2", "S", NewCharacter("D", Factions.Alliance, 3000000, now)).Accounts);
            var gm = new GM { AllData = data };

            MainForm form = ShowForm(gm);
            var servers = Field<ListView>(form, "serversLv");
            var accounts = Field<ListView>(form, "accountsLv");
            Assert.Equal(new[] { "S 650", "T 100" }, Rows(servers));
            // The account list covers realm S only: each account and WoW account, then its
            // characters, then the guild once.
            Assert.Equal(new[] { "id 350", "WoW1 350", "A 100", "B 200", "G 50", "id2 300", "WoW2 300", "D 300" }, Rows(accounts));
            // In the Horde view only H's 400 on S remains, and T, which has no Horde characters,
            // is not listed.
            Field<ToolStripMenuItem>(form, "hordeItem").PerformClick();
            Assert.Equal(new[] { "S 400" }, Rows(servers));
            // Switched back to Alliance before deleting, so the later totals are Alliance ones.
            Field<ToolStripMenuItem>(form, "allianceItem").PerformClick();

            Delete(form, accounts, "id2");
            // Deleting the account row removes the whole account from the model.
            Assert.Equal(new[] { "id" }, gm.AllData.Accounts.Select(a => a.BNetIdEmail.Email));
            Delete(form, servers, "T");
            Assert.Equal(new[] { "S" }, gm.AllData.Accounts[0].WowAccounts[0].Servers.Select(s => s.Name));
            // With D's account gone, S shows 650 - 300 = 350, and T's row is gone as well.
            WaitFor(() => Rows(servers).SequenceEqual(new[] { "S 350" }));
            // The deletion has also been saved to the data file.
            Assert.Single(XmlHealper.Deserealize<AllData>(MainForm.DataFile).Accounts);

            // Closing the form stores location, size and splitter distance in the settings, which
            // a fresh LoadSettings reads back.
            form.Location = new Point(50, 60);
            form.Size = new Size(900, 400);
            Field<SplitContainer>(form, "splitContainer1").SplitterDistance = 200;
            form.Close();
            GlobalSet.LoadSettings();
            Assert.Equal(new Point(50, 60), GlobalSet.Settings.windowSet.Location);
            Assert.Equal(new Size(900, 400), GlobalSet.Settings.windowSet.Size);
            Assert.Equal(200, GlobalSet.Settings.windowSet.SplitterDistance);
        }

        [Fact]
        public void CopyAndEditEmailItemsWorkOnTheSelectedRow()
        {
            FreshSettings();
            DateTime now = DateTime.Now;
            var gm = new GM { AllData = NewData(now, "id", "WoW1", "S", NewCharacter("A", Factions.Alliance, 1000000, now)) };
            MainForm form = ShowForm(gm);
            var accounts = Field<ListView>(form, "accountsLv");
            // Row 2 is character A, after the id and WoW1 rows. Copy puts the name and gold,
            // separated by a tab, on the clipboard.
            accounts.Items[2].Selected = true;
            Field<ToolStripMenuItem>(form, "copyItem").PerformClick();
            Assert.Equal("A\t100", Clipboard.GetText());

            accounts.Items[2].Selected = false;
            accounts.Items[0].Selected = true;
            // Диалог модальный: e-mail вводит таймер, Enter закрывает
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Tick runs on the UI thread while the modal dialog's message loop is pumping, so
                // it can find the open editor. It keeps ticking until the editor exists.
                BNetToEmaulOne editor = Application.OpenForms.OfType<BNetToEmaulOne>().FirstOrDefault();
                if (editor == null)
                    return;
                timer.Stop();
                Field<TextBox>(editor, "Emailtb").Text = "a@b";
                // Emailtb_KeyUp is private, so reflection calls it with a null sender and a Return
                // key to confirm the entry.
                typeof(BNetToEmaulOne).GetMethod("Emailtb_KeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { null, new KeyEventArgs(Keys.Return) });
            };
            timer.Start();
            Field<ToolStripMenuItem>(form, "editEmailItem").PerformClick();
            // The account row now shows the e-mail in place of the BNet id.
            WaitFor(() => Rows(accounts)[0] == "a@b 100");
            Assert.Equal("a@b", XmlHealper.Deserealize<AllData>(MainForm.DataFile).Accounts[0].BNetIdEmail.Email);
            form.Close();
        }

        [Fact]
        public void LoadSettingsFallsBackToDefaultsAndReadsSavedOnes()
        {
            // Under the invariant UI culture the default language is expected to be English.xml.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            File.Delete("settings.xml");
            GlobalSet.LoadSettings();
            Assert.Equal("English.xml", GlobalSet.Settings.Language);
            Assert.Equal("Alliance", GlobalSet.Language.Alliance);
            Assert.True(GlobalSet.Settings.checkUpdates);

            // A malformed file must also fall back to defaults, so checkUpdates turns true again
            // after being set false.
            File.WriteAllText("settings.xml", "<Settings><broken");
            GlobalSet.Settings.checkUpdates = false;
            GlobalSet.LoadSettings();
            Assert.True(GlobalSet.Settings.checkUpdates);
            Assert.Equal("Alliance", GlobalSet.Language.Alliance);

            GlobalSet.Settings.isServer = false;
            GlobalSet.Settings.serverIP = "host";
            GlobalSet.SaveSettings();
            // Replacing Settings with a new object proves the values come from the saved file, not
            // from memory.
            GlobalSet.Settings = new Settings();
            GlobalSet.LoadSettings();
            Assert.False(GlobalSet.Settings.isServer);
            Assert.Equal("host", GlobalSet.Settings.serverIP);
        }
    }
}
