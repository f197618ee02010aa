/*
 * Checks two MainForm features that touch the outside system. The autostart menu item is read back
 * from the current user's Run registry key. For the update check, a local HttpListener answers
 * every request with a version string, and Updater's private server fields are redirected to it
 * after asserting they hold HTTPS addresses. With checkUpdates on, the form must enable its update
 * item. Updater.IsLastVersion must report false for a different served version and true once the
 * served text equals the assembly version.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Gold_Manager;
using Microsoft.Win32;
using Xunit;
using static GoldManager.Tests.Helpers;

namespace GoldManager.Tests
{
    public class UpdateTests
    {
        static object RunValue()
        {
            // Null when the Run key is missing, so a missing key reads the same as a missing
            // value.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return run?.GetValue("GoldManager");
        }

        [Fact]
        public void AutoStartItemWritesAndRemovesTheRunValue()
        {
            FreshSettings();
            MainForm form = ShowForm(new GM { AllData = new AllData() });
            var item = Field<ToolStripMenuItem>(form, "autoStartItem");
            item.PerformClick();
            // The stored value is the executable path in quotes, so a path with spaces still runs
            // as one command.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
            Assert.True(item.Checked && GlobalSet.Settings.autoStart);
            // A second click turns autostart off and deletes the value.
            item.PerformClick();
            Assert.Null(RunValue());
            Assert.False(item.Checked || GlobalSet.Settings.autoStart);
            form.Close();
        }

        [Fact]
        public void UpdateCheckTellsANewerVersionFromTheSameOne()
        {
            string version = typeof(MainForm).Assembly.GetName().Version.ToString();
            // Read by the listener thread on each request, so changing it later changes the answer
            // without restarting the listener.
            string served = "1.0.7001.1000";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8777/");
            listener.Start();
            // The loop runs on a background thread so the test thread stays free. After Stop,
            // GetContext throws, the catch swallows it, and IsListening ends the loop.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(served);
                        // HTTP/1.0, как python -m http.server: незакрытый ответ держит соединение
                        context.Response.ProtocolVersion = HttpVersion.Version10;
                        // ContentLength64 tells the client where the body ends.
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
            foreach (string name in new[] { "ServerMain", "ServerMirror", "CurrentServer" })
            {
                FieldInfo server = typeof(Updater).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                // Программа и ее файлы скачиваются только по HTTPS
                Assert.StartsWith("https://", (string)server.GetValue(null));
                // All three fields are redirected, so any server the updater picks reaches the
                // listener.
                server.SetValue(null, "http://127.0.0.1:8777/");
            }
            try
            {
                FreshSettings();
                GlobalSet.Settings.checkUpdates = true;
                MainForm form = ShowForm(new GM { AllData = new AllData() });
                // WaitFor polls until the form's update check has enabled the update item.
                WaitFor(() => Field<ToolStripMenuItem>(form, "updateItem").Enabled);
                form.Close();
                Assert.False(Updater.IsLastVersion(version));

                // Serving the test assembly's own version makes it count as the last version.
                served = version;
                Assert.True(Updater.IsLastVersion(version));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
