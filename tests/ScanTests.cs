/*
 * Tests the scan against the stub game client in stubs. The stub is started with a BNet id, WoW
 * account, realm, character, a faction code and coppers. GM.Start must find it and build the
 * matching account tree. The stub then takes a new copper amount on standard input, and the scan
 * must follow it. A second test checks which process names WoWProccesses.PIDs accepts.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Gold_Manager;
using Xunit;
using static GoldManager.Tests.Helpers;

namespace GoldManager.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanReadsRunningClientAndFollowsItsGold()
        {
            var gm = new GM { AllData = new AllData() };
            int updates = 0;
            // Остается подписанным: поток сканирования живет до конца прогона
            GM.NeedUpdate += () => updates++;
            GM.BuildError += () => { };
            // The faction code 2 must come out as Horde, as the later assert shows.
            var wow = StartWow("wow", "1111#1", "WoW1", "Realm1", "Hero", "2", "500000");
            Process other = null;
            try
            {
                // Клиент, чья память не читается, идет в списке после первого и не гасит его новые данные
                string unreadable = Path.Combine(Path.GetTempPath(), "wow3");
                // A copy of sleep named wow3 looks like a client by name but has no game data to
                // read.
                File.Copy("/bin/sleep", unreadable, true);
                other = Process.Start(unreadable, "60");
                gm.Start();
                WaitFor(() => gm.AllData.Accounts.Exists(a => a.BNetIdEmail.BNetId == "1111#1"));
                Account acc = gm.AllData.Accounts.Find(a => a.BNetIdEmail.BNetId == "1111#1");
                Assert.Equal("WoW1", acc.WowAccounts[0].Name);
                Assert.Equal("Realm1", acc.WowAccounts[0].Servers[0].Name);
                Character ch = acc.WowAccounts[0].Servers[0].Characters.Single();
                Assert.Equal("Hero", ch.Name);
                Assert.Equal(Factions.Horde, ch.Fraction);
                Assert.Equal(500000, ch.Copers);
                Assert.Null(ch.Guild);
                Assert.True(updates > 0);

                // The stub's coppers command changes the amount it holds, and WaitFor waits until
                // the scan picks it up.
                wow.StandardInput.WriteLine("coppers 700000");
                wow.StandardInput.Flush();
                WaitFor(() => ch.Copers == 700000);

                // Сохраненный e-mail, записанный в пакет, - не новые данные
                acc.BNetIdEmail.Email = "hero@mail.test";
                // The first pause lets scans already under way finish before the counter is reset.
                // The counter must then stay 0 over the next 2.5 seconds.
                Thread.Sleep(1500);
                updates = 0;
                Thread.Sleep(2500);
                Assert.Equal(0, updates);
            }
            finally
            {
                wow.Kill();
                other?.Kill();
            }
        }

        [Fact]
        public void PidsTakeNumberedClientsOnly()
        {
            // wow2 ends in a digit and wowx does not. Both run the same stub, so only the name
            // decides.
            var wow2 = StartWow("wow2", "1", "a", "r", "c", "1", "1");
            var wowx = StartWow("wowx", "1", "a", "r", "c", "1", "1");
            try
            {
                var pids = WoWProccesses.PIDs;
                Assert.Contains(wow2.Id, pids);
                Assert.DoesNotContain(wowx.Id, pids);
            }
            finally
            {
                wow2.Kill();
                wowx.Kill();
            }
        }
    }
}
