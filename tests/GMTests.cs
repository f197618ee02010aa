/*
 * Unit tests for GM's merge logic, with no forms or network involved. Local builds a one-character
 * store and Packet builds an incoming MainData for the same path. Each test feeds packets or whole
 * AllData trees to CharacterUpdated, GuildUpdate or CheckAccountList. It then checks both the
 * store and the packet, because when local data is newer the stored values are written back into
 * the packet. The last test checks that a shared guild bank is counted once per faction in every
 * gold sum.
 */
using System;
using Gold_Manager;
using Xunit;
using static GoldManager.Tests.Helpers;

namespace GoldManager.Tests
{
    public class GMTests
    {
        /// <summary>
        /// Fixed once so that every Ago value and the Now passed to NewData share one base, which
        /// lets Assert.Equal compare timestamps exactly.
        /// </summary>
        static readonly DateTime Now = DateTime.Now;

        static DateTime Ago(int minutes) => Now.AddMinutes(-minutes);

        //Локально: аккаунт id, WoW1, сервер S, персонаж A (100 медных, 10 минут назад)
        static GM Local(string guild = null, long guildCoppers = 0)
        {
            return new GM { AllData = NewData(Now, "id", "WoW1", "S", NewCharacter("A", Factions.Alliance, 100, Ago(10), guild, guildCoppers)) };
        }

        /// <summary>
        /// IsInGuild and GuildbankIsOpen are both true exactly when a guild name is given.
        /// guildUpdated defaults to DateTime's minimum value, and the last argument is always Now.
        /// </summary>
        static MainData Packet(long coppers, DateTime updated, string guild = null, long guildCoppers = 0, DateTime guildUpdated = default(DateTime), string name = "A")
        {
            return new MainData(new BNetIdEmail("id"), "WoW1", "S", name, Factions.Alliance, coppers, guild != null, guild != null, guild, guildCoppers, guildUpdated, updated, Now);
        }

        /// <summary>
        /// Takes the first character of the first server, which stays A because tests only append
        /// characters after it.
        /// </summary>
        static Character A(GM gm) => gm.AllData.Accounts[0].WowAccounts[0].Servers[0].Characters[0];

        [Fact]
        public void CharacterUpdatedAddsMissingEntriesAndKeepsTheNewerCoppers()
        {
            GM gm = Local();
            // A new character name under an existing path returns 1 and is added beside A.
            Assert.Equal(1, gm.CharacterUpdated(Packet(5, Now, name: "B")));
            Assert.Equal(2, gm.AllData.Accounts[0].WowAccounts[0].Servers[0].Characters.Count);
            // The same packet under another BNet id creates a second account rather than a second
            // character.
            var other = Packet(5, Now);
            other.BNetIdEmail = new BNetIdEmail("id2");
            Assert.Equal(1, gm.CharacterUpdated(other));
            Assert.Equal(2, gm.AllData.Accounts.Count);

            // Updated 1 minute ago beats A's 10 minutes ago, so 200 coppers replace 100.
            Assert.Equal(1, gm.CharacterUpdated(Packet(200, Ago(1))));
            Assert.Equal(200, A(gm).Copers);

            // Updated 20 minutes ago loses to the stored 1 minute, so the store keeps 200 and the
            // packet is overwritten with the stored coppers and timestamp.
            MainData older = Packet(50, Ago(20));
            Assert.Equal(0, gm.CharacterUpdated(older));
            Assert.Equal(200, A(gm).Copers);
            Assert.Equal(200, older.CharacterCoppers);
            Assert.Equal(Ago(1), older.CharacterUpdateTS);
        }

        [Fact]
        public void CharacterUpdatedMergesGuildMembershipAndBank()
        {
            GM gm = Local("G", 1000);
            // The packet has no guild but a guild timestamp newer than the stored one (1 against
            // 10 minutes ago), so leaving the guild wins and the stored guild is removed.
            Assert.Equal(0x1000, gm.CharacterUpdated(Packet(100, Ago(10), guildUpdated: Ago(1))));
            Assert.Null(A(gm).Guild);

            gm = Local("G", 1000);
            // Here the no-guild packet is older, so the store keeps G and copies it, with its
            // 1000-copper bank, back into the packet.
            MainData restored = Packet(100, Ago(10), guildUpdated: Ago(20));
            Assert.Equal(0, gm.CharacterUpdated(restored));
            Assert.True(restored.IsInGuild && restored.GuildbankIsOpen);
            Assert.Equal("G", restored.GuildName);
            Assert.Equal(1000, restored.GuildCoppers);

            gm = Local();
            // Joining G with a newer guild timestamp adds the guild, and a packet with an even
            // newer time then updates only the bank.
            Assert.Equal(0x10, gm.CharacterUpdated(Packet(100, Ago(10), "G", 3000, Ago(1))));
            Assert.Equal(3000, A(gm).Guild.Coppers);
            Assert.Equal(0x10, gm.CharacterUpdated(Packet(100, Ago(10), "G", 4000, Now)));
            Assert.Equal(4000, A(gm).Guild.Coppers);

            gm = Local();
            // The guild packet is older than the stored no-guild state, so the guild is cleared
            // from the packet instead.
            MainData cleared = Packet(100, Ago(10), "G", 3000, Ago(20));
            Assert.Equal(0x1000, gm.CharacterUpdated(cleared));
            Assert.False(cleared.IsInGuild || cleared.GuildbankIsOpen);
            Assert.Null(A(gm).Guild);
        }

        [Fact]
        public void CharacterUpdatedSettlesEmails()
        {
            GM gm = Local();
            // An e-mail known only from the packet is stored on the account.
            MainData packet = Packet(100, Ago(10));
            packet.BNetIdEmail.Email = "a@b";
            Assert.Equal(256, gm.CharacterUpdated(packet));
            Assert.Equal("a@b", gm.AllData.Accounts[0].BNetIdEmail.Email);

            // In the reverse case the packet lacks the e-mail, so the stored one is written into
            // it, with the same result.
            packet = Packet(100, Ago(10));
            Assert.Equal(256, gm.CharacterUpdated(packet));
            Assert.Equal("a@b", packet.BNetIdEmail.Email);
        }

        [Fact]
        public void GuildUpdateSpreadsTheBankToGuildMatesOfTheFaction()
        {
            // B shares A's faction and guild, while H is Horde in a guild of the same name. Only
            // the Alliance members get the 3000-copper bank, so H keeps 1000.
            GM gm = Local("G", 1000);
            var chars = gm.AllData.Accounts[0].WowAccounts[0].Servers[0].Characters;
            chars.Add(NewCharacter("B", Factions.Alliance, 1, Ago(10), "G", 1000));
            chars.Add(NewCharacter("H", Factions.Horde, 1, Ago(10), "G", 1000));

            gm.GuildUpdate(Packet(100, Ago(10), "G", 3000, Ago(1)));
            Assert.Equal(new long[] { 3000, 3000, 1000 }, chars.ConvertAll(c => c.Guild.Coppers));

            // An older bank snapshot is not applied, and the packet gets the stored 3000 instead.
            MainData older = Packet(100, Ago(10), "G", 5, Ago(20));
            gm.GuildUpdate(older);
            Assert.Equal(3000, older.GuildCoppers);
        }

        [Fact]
        public void CheckAccountListAnswersNullForSameDataAndTheNewerLocalDataOtherwise()
        {
            GM gm = Local("G", 1000);
            // Identical data yields null, meaning there is nothing to send back.
            Assert.Null(gm.CheckAccountList(NewData(Now, "id", "WoW1", "S", NewCharacter("A", Factions.Alliance, 100, Ago(10), "G", 1000))));

            // The incoming copy is older (20 against 10 minutes) and lacks the guild. The same
            // object is returned with the local values, including the 1000-copper guild, filled
            // in.
            AllData noGuild = NewData(Now, "id", "WoW1", "S", NewCharacter("A", Factions.Alliance, 100, Ago(20)));
            Assert.Same(noGuild, gm.CheckAccountList(noGuild));
            Assert.Equal(1000, noGuild.Accounts[0].WowAccounts[0].Servers[0].Characters[0].Guild.Coppers);

            // A newer incoming copy updates the local store instead of being answered.
            AllData newer = NewData(Now, "id", "WoW1", "S", NewCharacter("A", Factions.Alliance, 300, Ago(1), "G", 2000));
            gm.CheckAccountList(newer);
            Assert.Equal(300, A(gm).Copers);
            Assert.Equal(2000, A(gm).Guild.Coppers);
        }

        [Fact]
        public void GoldSumsCountEachGuildOnce()
        {
            // Alliance total on S is A 100 + B 20000 + guild G 10000 counted once = 30100. H's
            // 40000 is Horde and is excluded.
            GM gm = Local("G", 10000);
            var chars = gm.AllData.Accounts[0].WowAccounts[0].Servers[0].Characters;
            chars.Add(NewCharacter("B", Factions.Alliance, 20000, Now, "G", 10000));
            chars.Add(NewCharacter("H", Factions.Horde, 40000, Now));

            Assert.Equal(30100, gm.GetServGold("S"));
            Assert.Equal(30100, gm.GetAccGold("id", "S"));
            Assert.Equal(30100, gm.GetWoWAccGold("id", "WoW1", "S"));
            // A character's own gold leaves out the guild bank.
            Assert.Equal(20000, gm.GetChGold("id", "WoW1", "S", "B"));
            Assert.Equal(10000, gm.GetGuildGold("S", "G"));
            // An unknown account sums to 0 rather than failing.
            Assert.Equal(0, gm.GetAccGold("other", "S"));
            // With CurFraction set to Horde only H remains, giving 40000, since H has no guild.
            gm.CurFraction = Factions.Horde;
            Assert.Equal(40000, gm.GetServGold("S"));
        }
    }
}
