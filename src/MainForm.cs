/*
 * Main window with two lists. The left one shows gold totals per server for the chosen faction,
 * and the right one shows the accounts, WoW accounts, characters and guilds on the selected
 * server. gm.AllData is shared with GM's scan and with the network handlers, so each read or
 * change of it here holds a lock on that object. Changed writes it to DataFile and queues a redraw
 * on the UI thread. When data exchange is on, this instance either runs a NET.Server or sends its
 * data as a client, and received data is merged through gm.CheckAccountList.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Gold_Manager.Properties;

namespace Gold_Manager
{
    public class MainForm : Form
    {
        private IContainer components = null;

        /// <summary>
        /// components owns contextMenu, so disposing it releases the menu with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //Библиотека
        private MenuStrip menuStrip1;
        private ToolStripMenuItem allianceItem;
        private ToolStripMenuItem hordeItem;
        private ToolStripMenuItem settingsItem;
        private ToolStripMenuItem autoStartItem;
        private ToolStripMenuItem startMinimizedItem;
        private ToolStripMenuItem checkUpdatesItem;
        private ToolStripMenuItem dataExchangeItem;
        private ToolStripMenuItem updateItem;
        private ToolStripProgressBar updateProgress;
        private SplitContainer splitContainer1;
        private ListView serversLv;
        private ColumnHeader serverCol;
        private ColumnHeader serverGoldCol;
        private ListView accountsLv;
        private ColumnHeader accountCol;
        private ColumnHeader characterCol;
        private ColumnHeader guildCol;
        private ColumnHeader goldCol;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem delItem;
        private ToolStripMenuItem copyItem;
        private ToolStripMenuItem editEmailItem;

        /// <summary>
        /// Both lists share contextMenu and list_KeyDown, and MenuList tells which list opened the
        /// menu. Texts set here are replaced by Переназвать. StartPosition is Manual so the saved
        /// Location takes effect, and updateItem starts disabled until the version check finds a
        /// newer release.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.allianceItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hordeItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoStartItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startMinimizedItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkUpdatesItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dataExchangeItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateProgress = new System.Windows.Forms.ToolStripProgressBar();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.serversLv = new System.Windows.Forms.ListView();
            this.serverCol = new System.Windows.Forms.ColumnHeader();
            this.serverGoldCol = new System.Windows.Forms.ColumnHeader();
            this.accountsLv = new System.Windows.Forms.ListView();
            this.accountCol = new System.Windows.Forms.ColumnHeader();
            this.characterCol = new System.Windows.Forms.ColumnHeader();
            this.guildCol = new System.Windows.Forms.ColumnHeader();
            this.goldCol = new System.Windows.Forms.ColumnHeader();
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.delItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editEmailItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.contextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.allianceItem,
            this.hordeItem,
            this.settingsItem,
            this.updateProgress});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(987, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // allianceItem
            // 
            this.allianceItem.Name = "allianceItem";
            this.allianceItem.Text = "Альянс";
            this.allianceItem.Click += new System.EventHandler(this.factionItem_Click);
            // 
            // hordeItem
            // 
            this.hordeItem.Name = "hordeItem";
            this.hordeItem.Text = "Орда";
            this.hordeItem.Click += new System.EventHandler(this.factionItem_Click);
            // 
            // settingsItem
            // 
            this.settingsItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.autoStartItem,
            this.startMinimizedItem,
            this.checkUpdatesItem,
            this.dataExchangeItem,
            this.updateItem});
            this.settingsItem.Name = "settingsItem";
            this.settingsItem.Text = "...";
            // 
            // autoStartItem
            // 
            this.autoStartItem.Name = "autoStartItem";
            this.autoStartItem.Text = "Запускать с Windows";
            this.autoStartItem.Click += new System.EventHandler(this.autoStartItem_Click);
            // 
            // startMinimizedItem
            // 
            this.startMinimizedItem.CheckOnClick = true;
            this.startMinimizedItem.Name = "startMinimizedItem";
            this.startMinimizedItem.Text = "Запускать свернутым";
            this.startMinimizedItem.Click += new System.EventHandler(this.settingItem_Click);
            // 
            // checkUpdatesItem
            // 
            this.checkUpdatesItem.CheckOnClick = true;
            this.checkUpdatesItem.Name = "checkUpdatesItem";
            this.checkUpdatesItem.Text = "Проверять обновления";
            this.checkUpdatesItem.Click += new System.EventHandler(this.settingItem_Click);
            // 
            // dataExchangeItem
            // 
            this.dataExchangeItem.Name = "dataExchangeItem";
            this.dataExchangeItem.Text = "Обмен данными";
            this.dataExchangeItem.Click += new System.EventHandler(this.dataExchangeItem_Click);
            // 
            // updateItem
            // 
            this.updateItem.Enabled = false;
            this.updateItem.Name = "updateItem";
            this.updateItem.Text = "Обновить до последней версии";
            this.updateItem.Click += new System.EventHandler(this.updateItem_Click);
            // 
            // updateProgress
            // 
            this.updateProgress.Name = "updateProgress";
            this.updateProgress.Size = new System.Drawing.Size(100, 20);
            this.updateProgress.Visible = false;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 24);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.serversLv);
            this.splitContainer1.Panel2.Controls.Add(this.accountsLv);
            this.splitContainer1.Size = new System.Drawing.Size(987, 381);
            this.splitContainer1.SplitterDistance = 151;
            this.splitContainer1.TabIndex = 1;
            // 
            // serversLv
            // 
            this.serversLv.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.serverCol,
            this.serverGoldCol});
            this.serversLv.ContextMenuStrip = this.contextMenu;
            this.serversLv.Dock = System.Windows.Forms.DockStyle.Fill;
            this.serversLv.FullRowSelect = true;
            this.serversLv.HideSelection = false;
            this.serversLv.MultiSelect = false;
            this.serversLv.Name = "serversLv";
            this.serversLv.TabIndex = 0;
            this.serversLv.View = System.Windows.Forms.View.Details;
            this.serversLv.SelectedIndexChanged += new System.EventHandler(this.serversLv_SelectedIndexChanged);
            this.serversLv.KeyDown += new System.Windows.Forms.KeyEventHandler(this.list_KeyDown);
            // 
            // serverCol
            // 
            this.serverCol.Text = "Сервер";
            this.serverCol.Width = 80;
            // 
            // serverGoldCol
            // 
            this.serverGoldCol.Text = "Gold";
            this.serverGoldCol.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.serverGoldCol.Width = 65;
            // 
            // accountsLv
            // 
            this.accountsLv.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.accountCol,
            this.characterCol,
            this.guildCol,
            this.goldCol});
            this.accountsLv.ContextMenuStrip = this.contextMenu;
            this.accountsLv.Dock = System.Windows.Forms.DockStyle.Fill;
            this.accountsLv.FullRowSelect = true;
            this.accountsLv.Name = "accountsLv";
            this.accountsLv.TabIndex = 0;
            this.accountsLv.View = System.Windows.Forms.View.Details;
            this.accountsLv.KeyDown += new System.Windows.Forms.KeyEventHandler(this.list_KeyDown);
            // 
            // accountCol
            // 
            this.accountCol.Text = "Аккаунт";
            this.accountCol.Width = 300;
            // 
            // characterCol
            // 
            this.characterCol.Text = "Персонаж";
            this.characterCol.Width = 180;
            // 
            // guildCol
            // 
            this.guildCol.Text = "Гильдия";
            this.guildCol.Width = 180;
            // 
            // goldCol
            // 
            this.goldCol.Text = "Gold";
            this.goldCol.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.goldCol.Width = 120;
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.delItem,
            this.copyItem,
            this.editEmailItem});
            this.contextMenu.Name = "contextMenu";
            // 
            // delItem
            // 
            this.delItem.Name = "delItem";
            this.delItem.Text = "Удалить выбранные";
            this.delItem.Click += new System.EventHandler(this.delItem_Click);
            // 
            // copyItem
            // 
            this.copyItem.Name = "copyItem";
            this.copyItem.Text = "Копировать (Ctrl + C)";
            this.copyItem.Click += new System.EventHandler(this.copyItem_Click);
            // 
            // editEmailItem
            // 
            this.editEmailItem.Name = "editEmailItem";
            this.editEmailItem.Text = "Редактировать E-mail";
            this.editEmailItem.Click += new System.EventHandler(this.editEmailItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(987, 405);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Gold Manager";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        //Файл данных рядом с settings.xml
        public const string DataFile = "data.xml";

        //объекты
        private readonly GM gm;
        /// <summary>
        /// Set only while this instance acts as the exchange server; StopExchange clears it.
        /// </summary>
        private NET.Server server;
        /// <summary>
        /// Once set, later BuildError events show nothing, so the message box appears at most once
        /// per run.
        /// </summary>
        private bool buildErrorShown;

        //конструктор
        public MainForm(GM gm)
        {
            InitializeComponent();

            this.Icon = Resources.GIcon;
            this.settingsItem.Image = Resources.GIcon.ToBitmap();
            this.editEmailItem.Image = Resources.edit;

            this.gm = gm;

            // Restores the bounds and splitter position that MainForm_FormClosing saved.
            Location = GlobalSet.Settings.windowSet.Location;
            Size = GlobalSet.Settings.windowSet.Size;
            splitContainer1.SplitterDistance = GlobalSet.Settings.windowSet.SplitterDistance;

            autoStartItem.Checked = GlobalSet.Settings.autoStart;
            startMinimizedItem.Checked = GlobalSet.Settings.startMinimized;
            checkUpdatesItem.Checked = GlobalSet.Settings.checkUpdates;
            dataExchangeItem.Checked = GlobalSet.Settings.ServerMode;

            // Replaces the designer texts with the strings of the selected language.
            Переназвать();

            // These are static events, so they keep a reference to this form until
            // MainForm_FormClosing removes the handlers.
            GM.NeedUpdate += Gm_NeedUpdate;
            GM.BuildError += Gm_BuildError;
            NET.Client.RecieveData += Client_RecieveData;
            Updater.ProgressGhangedTotal += Updater_ProgressGhangedTotal;

            // Fills both lists from the loaded data before the window is first shown.
            ShowData();
        }

        private void Переназвать()
        {
            allianceItem.Text = GlobalSet.Language.Alliance;
            hordeItem.Text = GlobalSet.Language.Horde;
            autoStartItem.Text = GlobalSet.Language.AutoStart;
            startMinimizedItem.Text = GlobalSet.Language.StartMinimized;
            checkUpdatesItem.Text = GlobalSet.Language.CheckUpdates;
            dataExchangeItem.Text = GlobalSet.Language.DataExchange;
            updateItem.Text = GlobalSet.Language.Update;
            serverCol.Text = GlobalSet.Language.Sevrer;
            serverGoldCol.Text = goldCol.Text = GlobalSet.Language.Gold;
            accountCol.Text = GlobalSet.Language.WoWAccount;
            characterCol.Text = GlobalSet.Language.Character;
            guildCol.Text = GlobalSet.Language.Guild;
            delItem.Text = GlobalSet.Language.DelSelected;
            copyItem.Text = GlobalSet.Language.CopySelected;
            editEmailItem.Text = GlobalSet.Language.EditEmail;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            //После показа окна: раньше Mono не сворачивает
            if (GlobalSet.Settings.startMinimized)
            {
                BeginInvoke((Action)(() => WindowState = FormWindowState.Minimized));
            }

            StartExchange();

            if (GlobalSet.Settings.checkUpdates)
            {
                // The update check runs on the thread pool so the UI does not wait on it, and its
                // result is passed back with BeginInvoke because controls may only be touched on
                // the UI thread.
                string version = typeof(MainForm).Assembly.GetName().Version.ToString();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (!Updater.IsLastVersion(version))
                        BeginInvoke((Action)(() => updateItem.Enabled = true));
                });
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When minimized or maximized, RestoreBounds gives the normal-window rectangle, so the
            // next start opens at normal size.
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            GlobalSet.Settings.windowSet = new WindowSet()
            {
                Location = bounds.Location,
                Size = bounds.Size,
                SplitterDistance = splitContainer1.SplitterDistance
            };
            GlobalSet.SaveSettings();

            // Handlers are removed before the exchange stops, so no late event reaches a closing
            // form.
            GM.NeedUpdate -= Gm_NeedUpdate;
            GM.BuildError -= Gm_BuildError;
            NET.Client.RecieveData -= Client_RecieveData;
            Updater.ProgressGhangedTotal -= Updater_ProgressGhangedTotal;
            StopExchange();
        }

        //Сохраняет данные и перерисовывает окно, из любого потока
        void Changed()
        {
            // The lock keeps other threads from changing the data while it is being written to the
            // file.
            lock (gm.AllData)
            {
                XmlHealper.Serealize(gm.AllData, DataFile);
            }
            // BeginInvoke queues the redraw on the UI thread, which is what lets Changed run from
            // any thread.
            BeginInvoke((Action)ShowData);
        }

        //Вызывается из потока сканирования
        void Gm_NeedUpdate()
        {
            Changed();
            // Only a client pushes its data after each update; a server just receives.
            if (GlobalSet.Settings.ServerMode && !GlobalSet.Settings.isServer)
            {
                SendData();
            }
        }

        void Gm_BuildError()
        {
            if (!buildErrorShown)
            {
                buildErrorShown = true;
                BeginInvoke((Action)(() => MessageBox.Show(this, "Версия клиента игры не поддерживается. Поддерживаемая версия: " + Addresses.SupportGame)));
            }
        }

        #region Обмен данными

        void StartExchange()
        {
            if (!GlobalSet.Settings.ServerMode)
            { return; }

            // A server starts listening at once, while a client sends its current data on the
            // thread pool so loading is not held up by the network.
            if (GlobalSet.Settings.isServer)
            {
                server = new NET.Server();
                server.RecieveData += Server_RecieveData;
                server.Start();
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_ => SendData());
            }
        }

        void StopExchange()
        {
            server?.Stop();
            server = null;
        }

        void SendData()
        {
            // The lock is held for the whole send, so the data cannot change while it is being
            // sent.
            lock (gm.AllData)
            {
                NET.Client.SendData(gm.AllData);
            }
        }

        void Client_RecieveData(AllData allData)
        {
            // The merged result returned by CheckAccountList is not needed here; the merge into
            // gm.AllData is what matters.
            gm.CheckAccountList(allData);
            Changed();
        }

        AllData Server_RecieveData(AllData allData)
        {
            //Возраст локальных данных считается от текущего времени
            gm.AllData.LocalTime = DateTime.Now;
            // The value from CheckAccountList is returned to the server as this handler's result.
            AllData res = gm.CheckAccountList(allData);
            Changed();
            return res;
        }

        private void dataExchangeItem_Click(object sender, EventArgs e)
        {
            // Any running server is stopped first. When exchange is switched on, the settings
            // dialog closes before StartExchange reads the chosen mode.
            StopExchange();
            GlobalSet.Settings.ServerMode = !GlobalSet.Settings.ServerMode;
            if (GlobalSet.Settings.ServerMode)
            {
                using (Server_Settings serverSettings = new Server_Settings())
                {
                    serverSettings.ShowDialog(this);
                }
                StartExchange();
            }
            dataExchangeItem.Checked = GlobalSet.Settings.ServerMode;
            GlobalSet.SaveSettings();
        }

        #endregion

        #region Настройки и обновление

        private void autoStartItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Checked means autostart is on now, so a click removes the Run value and
                // otherwise writes the quoted executable path. DeleteValue with false does not
                // throw when the value is missing.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (autoStartItem.Checked)
                        run.DeleteValue(Application.ProductName, false);
                    else
                        run.SetValue(Application.ProductName, "\"" + Application.ExecutablePath + "\"");
                }
                // Reached only when the registry write succeeded, so on failure both the checkbox
                // and the setting stay unchanged.
                autoStartItem.Checked = GlobalSet.Settings.autoStart = !autoStartItem.Checked;
                GlobalSet.SaveSettings();
            }
            catch
            {
                MessageBox.Show(GlobalSet.Language.AutoStartErr);
            }
        }

        private void settingItem_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already flipped the item before Click fires, so both settings are
            // copied from the current menu states.
            GlobalSet.Settings.startMinimized = startMinimizedItem.Checked;
            GlobalSet.Settings.checkUpdates = checkUpdatesItem.Checked;
            GlobalSet.SaveSettings();
        }

        private void updateItem_Click(object sender, EventArgs e)
        {
            // Disabling the item keeps a second update from being started while this one runs.
            updateItem.Enabled = false;
            updateProgress.Visible = true;
            Updater.Updade();
        }

        void Updater_ProgressGhangedTotal(int percent)
        {
            // Progress can arrive from outside the UI thread. It is capped at 100 because the
            // bar's default Maximum is 100 and a larger Value throws.
            BeginInvoke((Action)(() => updateProgress.Value = Math.Min(percent, 100)));
        }

        #endregion

        #region Данные

        private void factionItem_Click(object sender, EventArgs e)
        {
            // One handler serves both menu items; the sender decides the faction.
            gm.CurFraction = sender == hordeItem ? Factions.Horde : Factions.Alliance;
            ShowData();
        }

        //Серверы с персонажами текущей фракции
        void ShowData()
        {
            //Текущая фракция выделена жирным
            allianceItem.Font = new Font(menuStrip1.Font, gm.CurFraction == Factions.Alliance ? FontStyle.Bold : FontStyle.Regular);
            hordeItem.Font = new Font(menuStrip1.Font, gm.CurFraction == Factions.Horde ? FontStyle.Bold : FontStyle.Regular);

            // The selected server's name is kept so the same row can be selected again after the
            // list is rebuilt.
            string selected = serversLv.SelectedItems.Count > 0 ? serversLv.SelectedItems[0].Text : null;
            serversLv.BeginUpdate();
            serversLv.Items.Clear();
            lock (gm.AllData)
            {
                // A server counts when any character of the current faction is on it under any
                // account. Distinct keeps one row when the same server appears under, say, three
                // WoW accounts.
                var servers = from acc in gm.AllData.Accounts
                              from wowacc in acc.WowAccounts
                              from serv in wowacc.Servers
                              where serv.Characters.Any(ch => ch.Fraction == gm.CurFraction)
                              select serv.Name;
                foreach (string serv in servers.Distinct())
                {
                    serversLv.Items.Add(new ListViewItem(new[] { serv, gm.GetServGold(serv).ToGoldString() }));
                }
            }
            serversLv.EndUpdate();

            // If the old server is gone, the first row is chosen. Selecting a row raises
            // SelectedIndexChanged, and the explicit ShowServer call still clears the right list
            // when nothing is selected.
            ListViewItem item = serversLv.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == selected) ?? serversLv.Items.Cast<ListViewItem>().FirstOrDefault();
            if (item != null)
            {
                item.Selected = true;
            }
            ShowServer();
        }

        private void serversLv_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowServer();
        }

        //Аккаунты выбранного сервера, их аккаунты WoW, персонажи и гильдии
        void ShowServer()
        {
            // For each account the rows are: its e-mail, then for each WoW account an indented
            // name row, that account's characters, and the distinct guilds of those characters.
            // Only the e-mail and WoW account rows carry a Tag.
            accountsLv.BeginUpdate();
            accountsLv.Items.Clear();
            if (serversLv.SelectedItems.Count > 0)
            {
                string serv = serversLv.SelectedItems[0].Text;
                lock (gm.AllData)
                {
                    foreach (Account acc in gm.AllData.Accounts)
                    {
                        string email = acc.BNetIdEmail.Email;
                        // Keeps only the WoW accounts that have a current-faction character on
                        // this server; an account with none gets no e-mail row at all.
                        var wowAccs = acc.WowAccounts.Where(w => w.Servers.Any(s => s.Name == serv && s.Characters.Any(ch => ch.Fraction == gm.CurFraction))).ToList();
                        if (wowAccs.Count != 0)
                        {
                            AddRow(Tuple.Create(acc, (WowAccount)null), email, "", "", gm.GetAccGold(email, serv));
                        }
                        foreach (WowAccount wowacc in wowAccs)
                        {
                            AddRow(Tuple.Create(acc, wowacc), "    " + wowacc.Name, "", "", gm.GetWoWAccGold(email, wowacc.Name, serv));
                            var chars = wowacc.Servers.Where(s => s.Name == serv).SelectMany(s => s.Characters).Where(ch => ch.Fraction == gm.CurFraction).ToList();
                            foreach (Character ch in chars)
                            {
                                AddRow(null, "", ch.Name, "", gm.GetChGold(email, wowacc.Name, serv, ch.Name));
                            }
                            // A guild shared by two characters of the same WoW account is listed
                            // once for that account.
                            foreach (string guild in chars.Where(ch => ch.Guild != null).Select(ch => ch.Guild.Name).Distinct())
                            {
                                AddRow(null, "", "", guild, gm.GetGuildGold(serv, guild, email, wowacc.Name));
                            }
                        }
                    }
                }
            }
            accountsLv.EndUpdate();
        }

        void AddRow(Tuple<Account, WowAccount> tag, string account, string character, string guild, long coppers)
        {
            // The Tag lets delItem and editEmailItem tell what a row stands for; character and
            // guild rows pass null, so both actions skip them.
            accountsLv.Items.Add(new ListViewItem(new[] { account, character, guild, coppers.ToGoldString() }) { Tag = tag });
        }

        //Список, для которого открыто меню
        ListView MenuList => contextMenu.SourceControl == serversLv ? serversLv : accountsLv;

        private void delItem_Click(object sender, EventArgs e)
        {
            // Account deletions apply only to the selected server, so its name is read before any
            // rows change.
            string serv = serversLv.SelectedItems.Count > 0 ? serversLv.SelectedItems[0].Text : null;
            ListView list = MenuList;
            lock (gm.AllData)
            {
                foreach (ListViewItem item in list.SelectedItems)
                {
                    // A server row removes that server. An account row with no WoW account (Item2
                    // null) is the e-mail row and removes that account on this server; otherwise
                    // only that WoW account is removed.
                    if (list == serversLv)
                        gm.DeleteServer(item.Text);
                    else if (item.Tag is Tuple<Account, WowAccount> tag)
                    {
                        if (tag.Item2 == null)
                            gm.DeleteAccountEmail(serv, tag.Item1.BNetIdEmail.Email);
                        else
                            gm.DeleteWoWAccount(serv, tag.Item1.BNetIdEmail.Email, tag.Item2.Name);
                    }
                }
            }
            Changed();
        }

        private void copyItem_Click(object sender, EventArgs e)
        {
            Copy(MenuList);
        }

        private void list_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyData must match exactly, so Ctrl+Shift+C does not copy.
            if (e.KeyData == (Keys.Control | Keys.C))
            {
                Copy((ListView)sender);
            }
        }

        //Выбранные строки с золотом - в буфер обмена
        void Copy(ListView list)
        {
            // Each selected row becomes its non-blank cells, trimmed and joined by tabs. For
            // example, a WoW account row "    Name", "", "", gold text becomes "Name", a tab, then
            // the gold text. Rows are separated by new lines.
            var lines = list.SelectedItems.Cast<ListViewItem>()
                .Select(item => string.Join("\t", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text.Trim()).Where(s => s != "")));
            string text = string.Join(Environment.NewLine, lines);
            // Clipboard.SetText throws on an empty string, so copying with nothing selected is
            // skipped.
            if (text != "")
            {
                Clipboard.SetText(text);
            }
        }

        private void editEmailItem_Click(object sender, EventArgs e)
        {
            // Only the first selected row is used. Rows without a Tag, that is character and guild
            // rows, do nothing.
            if (accountsLv.SelectedItems.Count > 0 && accountsLv.SelectedItems[0].Tag is Tuple<Account, WowAccount> tag)
            {
                using (BNetToEmaulOne editor = new BNetToEmaulOne(tag.Item1))
                {
                    editor.ShowDialog(this);
                }
                // Saves and redraws after the dialog closes, however it was closed.
                Changed();
            }
        }

        #endregion
    }
}
