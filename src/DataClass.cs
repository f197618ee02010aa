/*
 * A serializable data model for gold records in which AllData holds Accounts, each Account holds
 * WowAccounts, each WowAccount holds Servers, each Server holds Characters, and a Character may
 * carry a GuildInfo. MainData is a flat snapshot of one character. Passing it to the Account
 * constructor builds one complete chain down to a single Character, because each constructor adds
 * exactly one child built from the same MainData. The parameterless constructors leave the lists
 * empty for deserialization. Character timestamps are shifted from the snapshot's clock onto this
 * machine's clock.
 */
using System;
using System.Collections.Generic;

namespace Gold_Manager
{
    [Serializable()]
    public class AllData
    {
        //Важен.
        public DateTime LocalTime;

        public List<Account> Accounts = new List<Account>();
    }

    [Serializable()]
    public class Server
    {
        public Server() { }

        public Server(MainData mainData)
        {
            Name = mainData.ServerName;
            Characters.Add(new Character(mainData));
        }

        public string Name;
        public List<Character> Characters = new List<Character>();
    }
    
    [Serializable()]
    public class Account
    {
        public Account() { }

        public Account(MainData mainData)
        {
            // This stores a reference to the same BNetIdEmail object held by mainData, so an edit
            // made through either one is seen by both.
            BNetIdEmail = mainData.BNetIdEmail;
            WowAccounts.Add(new WowAccount(mainData));
        }

        public BNetIdEmail BNetIdEmail = new BNetIdEmail();

        public List<WowAccount> WowAccounts = new List<WowAccount>();
    }

    [Serializable()]
    public class BNetIdEmail
    {
        public BNetIdEmail()
        { }

        /// <summary>
        /// The e-mail starts out equal to the id and keeps that value until it is edited.
        /// </summary>
        public BNetIdEmail(string bNetId)
        {
            this.BNetId = bNetId;
            this.Email = bNetId;
        }

        public string BNetId;

        public string Email;
    }

    [Serializable()]
    public class WowAccount
    {
        public WowAccount()
        {    }

        public WowAccount(MainData mainData)
        {
            Name = mainData.WowAccountName;
            Servers.Add(new Server(mainData));
        }

        public string Name;

        public List<Server> Servers = new List<Server>();
    }

    [Serializable()]
    public class Character
    {
        public Character()
        {}

        public Character(MainData mainData)
        {
            DateTime now = DateTime.Now;

            Name = mainData.CharacterName;
            Fraction = mainData.CharacterFraction;
            Copers = mainData.CharacterCoppers;

            // Guild data is recorded only when the character is in a guild and the guild bank is
            // open. Otherwise Guild is null and GuildUpdateTS keeps its default value.
            if (mainData.IsInGuild && mainData.GuildbankIsOpen)
            {
                Guild = new GuildInfo();
                Guild.Name = mainData.GuildName;
                Guild.Coppers = mainData.GuildCoppers;

                // Only the age of the reading is carried over. For example, with LocalTime at
                // 12:00 and GuildUpdateTS at 11:50 the age is 10 minutes, so the stored time is
                // DateTime.Now minus 10 minutes, whatever the source clock showed.
                GuildUpdateTS = now - (mainData.LocalTime - mainData.GuildUpdateTS); 
            }
            else
            {
                Guild = null;
            }

            // This uses the same age-based shift as the guild timestamp, so a reading taken 5
            // minutes before LocalTime is stored as local now minus 5 minutes.
            UpdateTS = now - (mainData.LocalTime - mainData.CharacterUpdateTS); 
        }

        public string Name;

        public Factions Fraction;

        public long Copers;

        public GuildInfo Guild;

        //Время когда обновлялись данные о гильдии
        public DateTime GuildUpdateTS;

        //Время когда обнавлялись основные данные о чаре
        public DateTime UpdateTS;
    }

    [Serializable()]
    public class GuildInfo
    {
        public string Name;

        public long Coppers;
    }

    /// <summary>
    /// Unlike the other classes here, this one has no Serializable attribute. It is only a carrier
    /// that the constructors above read from.
    /// </summary>
    public class MainData
    {
        public MainData()
        {}

        public MainData(BNetIdEmail bNetIdEmail, string wowAccountName, string serverName, string characterName, Factions characterFraction, long characterCoppers, bool isInGuild, bool guildbankIsOpen, string guildName, long guildCoppers, DateTime guildUpdateTS, DateTime characterUpdateTS, DateTime localTime)
        {
            this.BNetIdEmail = bNetIdEmail;

            this.WowAccountName = wowAccountName;

            this.ServerName = serverName;

            this.CharacterName = characterName;

            this.CharacterFraction = characterFraction;

            this.CharacterCoppers = characterCoppers;

            this.IsInGuild = isInGuild;

            this.GuildbankIsOpen = guildbankIsOpen;

            this.GuildName = guildName;

            this.GuildCoppers = guildCoppers;

            this.GuildUpdateTS = guildUpdateTS;

            this.CharacterUpdateTS = characterUpdateTS;

            this.LocalTime = localTime;
        }
        
        public BNetIdEmail BNetIdEmail;

        public string WowAccountName;

        public string ServerName;

        public string CharacterName;

        public Factions CharacterFraction;

        public long CharacterCoppers;
        
        public bool IsInGuild;

        public bool GuildbankIsOpen;
        public string GuildName;

        public long GuildCoppers;

        public DateTime GuildUpdateTS;

        public DateTime CharacterUpdateTS;


        public DateTime LocalTime;
    }
}
