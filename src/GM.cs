/*
 * Keeps a tree of accounts, game accounts, servers and characters with their copper and guild-bank
 * balances, and merges character snapshots into it. Pulse polls running game processes once a
 * second, builds a MainData packet for each logged-in character and passes it to CharacterUpdated.
 * CharacterUpdated keeps whichever side's data is younger and reports the changes as bit flags.
 * GuildUpdate then carries an adopted guild balance to other characters of the same guild.
 * CheckAccountList runs the same merge for every character of received data, and the Get...Gold
 * methods total coppers for CurFraction; Start must be called before any polling happens.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Gold_Manager
{
    static class GoldConverter
    {
        /// <summary>
        /// Integer division by 10000 turns coppers into whole gold and drops the remainder, and
        /// "N0" adds the current culture's group separators: 123,456,789 coppers become 12345,
        /// shown as "12,345" under an English culture.
        /// </summary>
        public static string ToGoldString(this long coppers) { return (coppers/10000).ToString("N0"); }
    }

    public class GM
    {
        /// <summary>
        /// Every Get...Gold method counts only characters of this faction.
        /// </summary>
        public Factions CurFraction;

        /// <summary>
        /// Store shared by all merges and queries. Its LocalTime is the clock against which stored
        /// UpdateTS and GuildUpdateTS values are read as ages, and CharacterUpdated and GuildUpdate
        /// lock on it.
        /// </summary>
        public AllData AllData; 
        /// <summary>
        /// Наступление события должно вызвать серализацию AllData и отправку ее на север
        /// </summary>
        public static event LogUpd NeedUpdate;
        public delegate void LogUpd();

        public static event BuildErr BuildError;
        public delegate void BuildErr();

        Thread _scanThread;
        bool _threadWork;

        /// <summary>
        /// Returns 1 as soon as it creates a new account, game account, server or character entry,
        /// so guild and email handling is skipped for new entries. Otherwise it returns an OR of
        /// these flags: 1 when local coppers were replaced, 16 when the local guild was replaced or
        /// created, 256 when the emails differed, and 4096 when guild membership was dropped
        /// locally or cleared in the packet. When the local side is younger, its values are written
        /// into mainData instead, so callers read the merged state from the packet.
        /// </summary>
        public int CharacterUpdated(MainData mainData)
        {
            lock (AllData)
            {
                // Accounts match on BNetId alone; the email is reconciled near the end.
                var acc = AllData.Accounts.Find(a => a.BNetIdEmail.BNetId == mainData.BNetIdEmail.BNetId);

                // если аккаунт не найден -> создаем его, добавляем в него данные и возвращаем Accounts
                if (acc == null)
                {
                    AllData.Accounts.Add(new Account(mainData));
                    return 1;
                }

                // если clientPack.WoWAccount для аккаунта не найден -> создаем его, добавляем в него данные и возвращаем Accounts
                var wowAcc = acc.WowAccounts.Find(a => a.Name == mainData.WowAccountName);
                if (wowAcc == null)
                {
                    acc.WowAccounts.Add(new WowAccount(mainData));
                    return 1;
                }

                // если clientPack.Server для Accounts.WoWAccount не найден -> создаем его, добавляем в него данные и возвращаем Accounts
                var server = wowAcc.Servers.Find(a => a.Name == mainData.ServerName);
                if (server == null)
                {
                    wowAcc.Servers.Add(new Server(mainData));
                    return 1;
                }

                // если clientPack.Character для Accounts.WoWAccount.Server не найден -> создаем его, добавляем в него данные и возвращаем Accounts, иначе обновляем инфу чара
                var character = server.Characters.Find(a => a.Name == mainData.CharacterName);
                if (character == null)
                {
                    server.Characters.Add(new Character(mainData));
                    return 1;
                }

                // Сравниваем данные
                int res = 0;
                // Freshness is compared as age, meaning each side's own LocalTime minus its stamp,
                // so the two clocks need not agree; on equal ages the stored value stays. Example:
                // a local clock at 12:00 with a stamp of 11:00 is 60 min old, and a packet clock
                // at 15:00 with a stamp of 14:50 is 10 min old. The packet is younger, so its
                // coppers are taken and UpdateTS becomes 12:00 - 10 min = 11:50.
                if (character.Copers != mainData.CharacterCoppers)
                {
                    // если данные в файле старее -> обновляем локальные данные (с учетом того, насколько старее данные в файле)
                    if (AllData.LocalTime - character.UpdateTS > mainData.LocalTime - mainData.CharacterUpdateTS)
                    {
                        character.Copers = mainData.CharacterCoppers;
                        // The packet's age is placed on the local clock, because the packet's own
                        // stamp belongs to another clock.
                        character.UpdateTS = AllData.LocalTime - (mainData.LocalTime - mainData.CharacterUpdateTS);
                        res |= 1;
                    }
                    // иначе обновляем данные в пакете (с учетом того, насколько старее данные локально)
                    else
                    {
                        mainData.CharacterCoppers = character.Copers;
                        // Mirror conversion: the local age is placed on the packet's clock, so the
                        // packet stays consistent with its own LocalTime.
                        mainData.CharacterUpdateTS = mainData.LocalTime - (AllData.LocalTime - character.UpdateTS);
                    }
                }
                
                // тут решаем надо ли добавить гильдейские
                if (!mainData.IsInGuild && character.Guild != null)
                {
                    // если данные локальные новее
                    if (AllData.LocalTime - character.GuildUpdateTS > mainData.LocalTime - mainData.GuildUpdateTS)
                    {
                        // The packet's claim of no guild is younger than the stored guild record,
                        // so the stored guild is dropped and flag 4096 reports the removal.
                        character.Guild = null;
                        res |= 0b0001_0000_0000_0000;
                    }
                    // иначе обновляем данные в пакете (с учетом того, насколько старее данные локально)
                    else
                    {
                        // The stored guild is younger, so the packet is rewritten to show
                        // membership with an open bank. Its coppers now match the stored ones, so
                        // the bank block below changes nothing.
                        mainData.IsInGuild = true;
                        mainData.GuildbankIsOpen = true;

                        mainData.GuildName = character.Guild.Name;
                        mainData.GuildCoppers = character.Guild.Coppers;
                        mainData.GuildUpdateTS = mainData.LocalTime - (AllData.LocalTime - character.GuildUpdateTS);
                    }
                }
                else if (mainData.IsInGuild && mainData.GuildbankIsOpen && character.Guild == null)
                {
                    // The packet shows an open bank but nothing is stored. The younger side wins:
                    // either the guild is recorded with flag 16, or the packet is marked as out of
                    // the guild with flag 4096.
                    if (AllData.LocalTime - character.GuildUpdateTS > mainData.LocalTime - mainData.GuildUpdateTS)
                    {
                        character.Guild = new GuildInfo();
                        character.Guild.Name = mainData.GuildName;
                        character.Guild.Coppers = mainData.GuildCoppers;
                        character.GuildUpdateTS = AllData.LocalTime - (mainData.LocalTime - mainData.GuildUpdateTS);
                        res |= 0b0000_0000_0001_0000;
                    }
                    else 
                    {
                        mainData.IsInGuild = false;
                        mainData.GuildbankIsOpen = false;
                        mainData.GuildUpdateTS = mainData.LocalTime - (AllData.LocalTime - character.GuildUpdateTS);
                        res |= 0b0001_0000_0000_0000;
                    }
                }

                // Also runs when the branch above set the flag from the stored guild. A character
                // whose bank is closed leaves the stored guild balance unchanged.
                if (mainData.GuildbankIsOpen)
                {
                    if (character.Guild == null)
                    {
                        character.Guild = new GuildInfo();
                    }

                    // Only a difference in balance triggers a change; a different guild name with
                    // equal coppers is not carried over.
                    if (character.Guild.Coppers != mainData.GuildCoppers)
                    {
                        if (AllData.LocalTime - character.GuildUpdateTS > mainData.LocalTime - mainData.GuildUpdateTS)
                        {
                            character.Guild.Name = mainData.GuildName;
                            character.Guild.Coppers = mainData.GuildCoppers;
                            character.GuildUpdateTS = AllData.LocalTime - (mainData.LocalTime - mainData.GuildUpdateTS);
                            res |= 0b0000_0000_0001_0000;
                        }
                        else
                        {
                            mainData.GuildName = character.Guild.Name;
                            mainData.GuildCoppers = character.Guild.Coppers;
                            mainData.GuildUpdateTS = mainData.LocalTime - (AllData.LocalTime - character.GuildUpdateTS);
                        }
                    }
                }

                // A stored email equal to the BNetId counts as unset and takes the packet's email;
                // otherwise the stored email overrides the packet's. Flag 256 is set in both
                // cases.
                if (mainData.BNetIdEmail.Email != acc.BNetIdEmail.Email)
                {
                    if (acc.BNetIdEmail.Email == acc.BNetIdEmail.BNetId)
                    {
                        acc.BNetIdEmail.Email = mainData.BNetIdEmail.Email;
                    }
                    else
                    {
                        mainData.BNetIdEmail.Email = acc.BNetIdEmail.Email;
                    }
                    res |= 256;
                }

                return res;
            }
        }

        /// <summary>
        /// Обновляет гильдейку на сервере, даже если она у чара не совпала
        /// </summary>
        public void GuildUpdate(MainData mainData)
        {
            // Under the lock, visits every stored character on the packet's server and faction
            // whose guild has the same name but a different balance, and applies the same age rule
            // in either direction. When a stored record is younger it overwrites mainData, so
            // characters visited later are compared against that adopted value. Callers run this
            // after flag 16, so the character just merged already matches and is skipped.
            if(mainData.GuildbankIsOpen)
            {
                lock (AllData)
                {
                    AllData.Accounts.ForEach(acc => { 
                        acc.WowAccounts.ForEach(wowacc =>
                        {
                            wowacc.Servers.ForEach(serv =>
                            {
                                serv.Characters.ForEach(ch =>
                                {
                                    if (ch.Guild != null &&
                                        serv.Name == mainData.ServerName &&
                                        ch.Fraction == mainData.CharacterFraction &&
                                        ch.Guild.Name == mainData.GuildName &&
                                        ch.Guild.Coppers != mainData.GuildCoppers)
                                    {
                                        if (AllData.LocalTime - ch.GuildUpdateTS > mainData.LocalTime - mainData.GuildUpdateTS)
                                        {
                                            ch.Guild.Coppers = mainData.GuildCoppers;
                                            ch.GuildUpdateTS = AllData.LocalTime - (mainData.LocalTime - mainData.GuildUpdateTS);
                                        }
                                        else
                                        {
                                            mainData.GuildCoppers = ch.Guild.Coppers;
                                            mainData.GuildUpdateTS = mainData.LocalTime - (AllData.LocalTime - ch.GuildUpdateTS);
                                        }
                                    }
                                });
                            });
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Сверяет полученную AllData с локальной информацией.
        /// </summary>
        /// <returns>allData - если информация различается, null - если информация одинаковая.</returns>
        public AllData CheckAccountList(AllData allData)
        {
            // Merges each received character into the local store through CharacterUpdated, then
            // writes the merged packet back into the received objects. The returned tree is
            // therefore the received data, updated with anything the local side knew more
            // recently.
            bool needUpdate = false;

            allData.Accounts.ForEach(acc =>
            {
                acc.WowAccounts.ForEach(wowacc =>
                {
                    wowacc.Servers.ForEach(serv =>
                    {
                        serv.Characters.ForEach(ch =>
                        {
                            // The packet uses the received LocalTime as its clock, so ages are
                            // measured on the sender's clock. Without a guild, the guild stamp is
                            // six months before now, which makes the packet's no-guild claim about
                            // six months old. A stored guild updated more recently than that
                            // survives and is sent back.
                            MainData mainData = new MainData
                            (
                                acc.BNetIdEmail,
                                wowacc.Name,
                                serv.Name,
                                ch.Name,
                                ch.Fraction,
                                ch.Copers,
                                false,
                                false,
                                null,
                                0,
                                DateTime.Now.AddMonths(-6),
                                ch.UpdateTS,
                                allData.LocalTime
                            );

                            if (ch.Guild != null)
                            {
                                mainData.IsInGuild = true;
                                mainData.GuildbankIsOpen = true;
                                mainData.GuildName = ch.Guild.Name;
                                mainData.GuildCoppers = ch.Guild.Coppers;
                                mainData.GuildUpdateTS = ch.GuildUpdateTS;
                            }

                            // A new entry returns 1 and leaves the packet untouched, so new
                            // entries alone never set needUpdate below.
                            int res = CharacterUpdated(mainData);

                            // Flag 16 means a local guild balance was replaced, so the other
                            // characters of that guild are brought in line.
                            if ((res & (1 << 4)) != 0)
                            {
                                GuildUpdate(mainData);
                            }

                            // An update is needed when bits 8 or 12 were set, or when
                            // CharacterUpdated wrote local values back over the received coppers
                            // or a locally known guild into the packet.
                            needUpdate |= (res & ((1 << 8) + (1 << 12))) != 0 || 
                                          mainData.CharacterCoppers != ch.Copers || 
                                          (ch.Guild != null && !(mainData.GuildCoppers == ch.Guild.Coppers) ) ||
                                          (ch.Guild == null && mainData.GuildbankIsOpen);

                            // Локальные данные, взятые в пакет, возвращаются в полученную AllData
                            ch.Copers = mainData.CharacterCoppers;
                            // These stamps stay on the received clock, because CharacterUpdated
                            // expressed any local age relative to the packet's LocalTime.
                            ch.UpdateTS = mainData.CharacterUpdateTS;
                            // Rebuilt from the packet, so a guild the packet was told to drop
                            // (GuildbankIsOpen cleared) becomes null here.
                            ch.Guild = mainData.GuildbankIsOpen ? new GuildInfo { Name = mainData.GuildName, Coppers = mainData.GuildCoppers } : null;
                            ch.GuildUpdateTS = mainData.GuildUpdateTS;
                        });
                    });
                });
            });
            return needUpdate ? allData : null;
        }

        /// <summary>
        /// Removes server entries with this name under every account and game account, then prunes
        /// parents left empty.
        /// </summary>
        public void DeleteServer(string serverName)
        {
            for (int i = 0; i < AllData.Accounts.Count; i++)
            {
                for (int j = 0; j < AllData.Accounts[i].WowAccounts.Count; j++)
                {
                    AllData.Accounts[i].WowAccounts[j].Servers.RemoveAll(s => s.Name == serverName);
                }
            }
            ПочиститьМусор();
        }

        /// <summary>
        /// Removes the server only under game accounts with this name that belong to accounts with
        /// this Email; the BNetId is not compared.
        /// </summary>
        public void DeleteWoWAccount(string serverName, string accountEmail, string wowAccountName)
        {
            for (int i = 0; i < AllData.Accounts.Count; i++)
            {
                if (AllData.Accounts[i].BNetIdEmail.Email == accountEmail)
                    for (int j = 0; j < AllData.Accounts[i].WowAccounts.Count; j++)
                    {
                        if (AllData.Accounts[i].WowAccounts[j].Name == wowAccountName)
                            AllData.Accounts[i].WowAccounts[j].Servers.RemoveAll(s => s.Name == serverName);
                    }
            }
            ПочиститьМусор();
        }

        /// <summary>
        /// Removes the server from every game account of the accounts with this Email.
        /// </summary>
        public void DeleteAccountEmail(string serverName, string accountEmail)
        {
            for (int i = 0; i < AllData.Accounts.Count; i++)
            {
                if (AllData.Accounts[i].BNetIdEmail.Email == accountEmail)
                    for (int j = 0; j < AllData.Accounts[i].WowAccounts.Count; j++)
                    {
                        AllData.Accounts[i].WowAccounts[j].Servers.RemoveAll(s => s.Name == serverName);
                    }
            }
            ПочиститьМусор();
        }

        /// <summary>
        /// Game accounts without servers go first, then accounts without game accounts, so one pass
        /// also clears an account whose last game account was just emptied. A server left with no
        /// characters is kept.
        /// </summary>
        void ПочиститьМусор()
        {
            for (int i = 0; i < AllData.Accounts.Count; i++)
            {
                AllData.Accounts[i].WowAccounts.RemoveAll(s => s.Servers.Count == 0);
            }
            AllData.Accounts.RemoveAll(s => s.WowAccounts.Count == 0);
        }

        /// <summary>
        /// Adds the coppers of each CurFraction character on the server, and each guild's balance
        /// once per distinct guild name. Example: characters holding 100 and 200 coppers in one
        /// guild that holds 1000 give 1300, not 2300.
        /// </summary>
        public long GetServGold(string serverName)
        {
            long servGold = 0;
            List<string> guildNames = new List<string>();

            AllData.Accounts.ForEach(acc => { 
                acc.WowAccounts.ForEach(wowacc =>
                {
                    wowacc.Servers.ForEach(serv =>
                    {
                        if (serv.Name == serverName)
                        {
                            serv.Characters.ForEach(ch =>
                            {
                                if (ch.Fraction == CurFraction)
                                {
                                    servGold += ch.Copers;
                                    if (ch.Guild != null && !guildNames.Contains(ch.Guild.Name))
                                    {
                                        guildNames.Add(ch.Guild.Name);
                                        servGold += ch.Guild.Coppers;
                                    }
                                }
                            });
                        }
                    });
                });
            });
            return servGold;
        }

        /// <summary>
        /// Same total as GetServGold, limited to accounts with this Email.
        /// </summary>
        public long GetAccGold(string accountEmail, string serverName)
        {
            long getAccGold = 0;
            List<string> guildNames = new List<string>();

            AllData.Accounts.ForEach(acc => {
                acc.WowAccounts.ForEach(wowacc =>
                {
                    wowacc.Servers.ForEach(serv =>
                    {
                        if (serv.Name == serverName)
                        {
                            serv.Characters.ForEach(ch =>
                            {
                                if (ch.Fraction == CurFraction && acc.BNetIdEmail.Email == accountEmail)
                                {
                                    getAccGold += ch.Copers;
                                    if (ch.Guild != null && !guildNames.Contains(ch.Guild.Name))
                                    {
                                        guildNames.Add(ch.Guild.Name);
                                        getAccGold += ch.Guild.Coppers;
                                    }
                                }
                            });
                        }
                    });
                });
            });
            return getAccGold;
        }

        /// <summary>
        /// Narrowed further to one game account name.
        /// </summary>
        public long GetWoWAccGold(string accountEmail, string wowAccount, string serverName)
        {
            long getWoWAccGold = 0;
            List<string> guildNames = new List<string>();

            AllData.Accounts.ForEach(acc => { 
                acc.WowAccounts.ForEach(wowacc =>
                {
                    wowacc.Servers.ForEach(serv =>
                    {
                        if (serv.Name == serverName)
                        {
                            serv.Characters.ForEach(ch =>
                            {
                                if (ch.Fraction == CurFraction && acc.BNetIdEmail.Email == accountEmail && wowacc.Name == wowAccount)
                                {
                                    getWoWAccGold += ch.Copers;
                                    if (ch.Guild != null && !guildNames.Contains(ch.Guild.Name))
                                    {
                                        guildNames.Add(ch.Guild.Name);
                                        getWoWAccGold += ch.Guild.Coppers;
                                    }
                                }
                            });
                        }
                    });
                });
            });
            return getWoWAccGold;
        }

        /// <summary>
        /// Returns the character's own coppers without any guild balance. The result is 0 when
        /// nothing matches, and the last match wins.
        /// </summary>
        public long GetChGold(string accountEmail, string wowAccount, string serverName, string characterName)
        {
            long getChGold = 0;

            AllData.Accounts.ForEach(acc => { 
                acc.WowAccounts.ForEach(wowacc =>
                {
                    wowacc.Servers.ForEach(serv =>
                    {
                        if (serv.Name == serverName)
                        {
                            serv.Characters.ForEach(ch =>
                            {
                                if (ch.Fraction == CurFraction && acc.BNetIdEmail.Email == accountEmail && wowacc.Name == wowAccount && ch.Name == characterName)
                                {
                                    getChGold = ch.Copers;
                                }
                            });
                        }
                    });
                });
            });
            return getChGold;
        }

        /// <summary>
        /// An empty accountEmail or wowAccount turns that filter off. Balances are not added up:
        /// the value is the guild record of the last matching character, or 0 when none matches.
        /// </summary>
        public long GetGuildGold(string serverName, string guildName, string accountEmail = "", string wowAccount = "")
        {
            long getGuildGold = 0;

            AllData.Accounts.ForEach(acc => { 
                acc.WowAccounts.ForEach(wowacc =>
                {
                    wowacc.Servers.ForEach(serv =>
                    {
                        if (serv.Name == serverName)
                        {
                            serv.Characters.ForEach(ch =>
                            {
                                if (ch.Fraction == CurFraction)
                                {
                                    if ((accountEmail == "") || acc.BNetIdEmail.Email == accountEmail)
                                    {
                                        if ((wowAccount == "") || wowacc.Name == wowAccount)
                                        {
                                            if (ch.Guild != null && ch.Guild.Name == guildName)
                                            {
                                                getGuildGold = ch.Guild.Coppers;
                                            }
                                        }
                                    }
                                }
                            });
                        }
                    });
                });
            });
            return getGuildGold;
        }

        public void Start()
        {
            // As a background thread, it does not keep the process alive. _threadWork is set
            // before Start so the loop's first check passes.
            _scanThread = new Thread(Pulse);
            _scanThread.IsBackground = true;
            _threadWork = true;
            _scanThread.Start();
        }

        /// <summary>
        /// Each tick drops games whose process has ended and attaches new ones. It then merges
        /// every logged-in character's live data and raises NeedUpdate at most once, after all
        /// games are processed.
        /// </summary>
        void Pulse()
        {
            while(_threadWork)
            {
                Thread.Sleep(1000);
                bool isNewData = false;
                var pidsList = WoWProccesses.PIDs;
                
                // Walks backwards so RemoveAt does not shift entries still to be checked.
                for (int i = Games.GamesList.Count - 1; i >= 0; i--)
                {
                    if (!pidsList.Contains(Games.GamesList[i].ProccessId))
                    {
                        Games.GamesList[i].Dispose();
                        Games.GamesList.RemoveAt(i);
                    }
                }

                foreach (var proccId in pidsList)
                {
                    bool exist = false;
                    for (int i = 0; i < Games.GamesList.Count; i++)
                    {
                        if (Games.GamesList[i].ProccessId == proccId)
                        {
                            exist = true;
                            break;
                        }
                    }

                    // A Game that fails to construct is ignored; its PID stays absent from
                    // GamesList and is retried on the next tick.
                    if (!exist)
                        try
                        {
                            Game game = new Game(proccId);
                            Games.GamesList.Add(game);
                        }
                        catch { }
                }

                foreach (var g in Games.GamesList)
                {
                    try
                    {
                        if (g.IsSupportedGameBuild)
                        {
                            // Characters with zero coppers or no BNetId are never recorded.
                            if (g.IsInGame && g.BNetId != null && g.CharacterCoppers != 0)
                            {
                                var dt = DateTime.Now;
                                // The store's clock is moved to the same instant as the packet's
                                // stamps.
                                AllData.LocalTime = dt;
                                // Every stamp is now, so the packet's age is zero. Live values win
                                // over any stored record stamped earlier, and UpdateTS becomes
                                // now.
                                MainData mainData = new MainData
                                (
                                    new BNetIdEmail(g.BNetId),
                                    g.WowAccount,
                                    g.Realm,
                                    g.CharacterName,
                                    g.CharacterFaction,
                                    g.CharacterCoppers,
                                    g.IsInGuild,
                                    g.GuildbankIsOpen,
                                    g.GuildName,
                                    g.GuildCoppers,
                                    dt,
                                    dt,
                                    dt
                                );

                                int res = CharacterUpdated(mainData);

                                if ((res & (1 << 4)) != 0)
                                {
                                    GuildUpdate(mainData);
                                }

                                // 256 alone: only the stored email was written into the packet,
                                // nothing changed locally.
                                if (res != 0 && (res ^ 256) != 0)
                                {
                                    isNewData = true;
                                }
                            }
                        }
                        else
                        {
                            BuildError();
                        }
                    }
                    // Ошибка одного клиента не отменяет новые данные других
                    catch { }
                }

                if(isNewData)
                {
                    NeedUpdate();
                }
            }
        }

    }
}
