/*
 * Runs a server form and a client form in the same process and checks that character data flows
 * both ways. The server form is shown first with server mode on, then isServer is cleared and the
 * client form is shown. WaitFor polls until each side holds the other's newer record. Closing the
 * server at the end must make the connection test fail again.
 */
using System;
using Gold_Manager;
using Gold_Manager.NET;
using Xunit;
using static GoldManager.Tests.Helpers;

namespace GoldManager.Tests
{
    public class ExchangeTests
    {
        [Fact]
        public void ClientDataReachesTheServerAndTheNewerServerRecordComesBack()
        {
            FreshSettings();
            GlobalSet.Settings.ServerMode = true;
            GlobalSet.Settings.serverIP = "127.0.0.1";
            DateTime now = DateTime.Now;
            var serverGm = new GM { AllData = NewData(now, "id", "WoW1", "S", NewCharacter("A", Factions.Alliance, 500, now.AddMinutes(-1))) };
            var clientGm = new GM { AllData = NewData(now, "id", "WoW1", "S", NewCharacter("A", Factions.Alliance, 100, now.AddMinutes(-10)), NewCharacter("B", Factions.Alliance, 200, now)) };

            MainForm server = ShowForm(serverGm);
            try
            {
                Assert.True(Client.TestIP());
                // Cleared before the second form is built, so that form is created with isServer
                // off.
                GlobalSet.Settings.isServer = false;
                MainForm client = ShowForm(clientGm);
                // Character B exists only in the client's data, so its appearance on the server
                // shows that the upload arrived.
                WaitFor(() => serverGm.AllData.Accounts[0].WowAccounts[0].Servers[0].Characters.Exists(c => c.Name == "B"));
                // The server's A has 500 coppers updated 1 minute ago, against the client's 100
                // from 10 minutes ago, so the client must end with 500.
                WaitFor(() => clientGm.AllData.Accounts[0].WowAccounts[0].Servers[0].Characters[0].Copers == 500);
                client.Close();
            }
            finally
            {
                server.Close();
            }
            Assert.False(Client.TestIP());
        }
    }
}
