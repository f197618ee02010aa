/*
 * Wraps one running game process and answers every query by reading that process's memory through
 * Memory, at offsets from the module base given by Addresses. Nothing is cached, so each property
 * read shows the client's state at that moment. Strings are read as UTF-8, at most 64 bytes.
 * Character values first find the player's object through the Player walk, then read unit or
 * player fields at offsets from it. Dispose releases the Memory instance.
 */
using System;
using System.Linq;
using Gold_Manager.Structs;

namespace Gold_Manager
{
    //Один запущенный клиент игры. Каждое свойство читает память клиента заново
    public class Game : IDisposable
    {
        //Шаблоны фракций играбельных рас Орды, остальные - Альянс
        static readonly int[] HordeTemplates = { 2, 5, 6, 116, 1610, 2204, 2402, 2407, 2408 };

        readonly Memory _memory = new Memory();

        public int ProccessId { get; }

        public Game(int pid)
        {
            ProccessId = pid;
            // Attaches the Memory instance to the given process before any property reads through
            // Reader or Base.
            _memory.SetPID(pid);
        }

        MemoryReader Reader => _memory.reader;
        long Base => _memory.BaseAddress;

        string ReadString(long address) => Reader.ReadUtf8String(address, 64);

        public bool IsSupportedGameBuild => ReadString(Base + Addresses.GameBuild) == Addresses.SupportGame;

        public bool IsInGame => Reader.ReadByte(Base + Addresses.GameState) != 0 && Reader.ReadByte(Base + Addresses.IsLoadingOrConnecting) == 0;

        public string BNetId => ReadString(Base + Addresses.BNetId);

        public string WowAccount => ReadString(Base + Addresses.WowAccount);

        /// <summary>
        /// Two steps: a pointer is read at Base + RealmName, and the name string sits at
        /// RealmNameOff past that pointer.
        /// </summary>
        public string Realm => ReadString(Reader.ReadInt64(Base + Addresses.RealmName) + Addresses.RealmNameOff);

        public string CharacterName => ReadString(Base + Addresses.MyName);

        //Объект игрока: объект из списка менеджера объектов с GUID игрока, 0 если не найден
        long Player
        {
            get
            {
                // The object manager holds the player's GUID and the head of a linked list of game
                // objects.
                long manager = Reader.ReadInt64(Base + Addresses.ObjectManagerBase);
                UInt128 guid = Reader.ReadUInt128(manager + Addresses.PlayerGUIDOffset);
                // Each object stores the address of the next at ObjectNextOffset, and a zero
                // address ends the list.
                for (long obj = Reader.ReadInt64(manager + Addresses.ObjManagerFirstObject); obj != 0; obj = Reader.ReadInt64(obj + Addresses.ObjectNextOffset))
                {
                    // Equals on the UInt128 struct compares both 64-bit halves by value, so only
                    // an exact GUID match ends the walk.
                    if (Reader.ReadUInt128(obj + (int)Enums.ObjectFields.Guid).Equals(guid))
                        return obj;
                }
                return 0;
            }
        }

        public Factions CharacterFaction => HordeTemplates.Contains(Reader.ReadInt(Player + (int)Enums.UnitFields.FactionTemplate)) ? Factions.Horde : Factions.Alliance;

        public long CharacterCoppers => Reader.ReadInt64(Player + (int)Enums.PlayerFields.Coinage);

        /// <summary>
        /// Shift binds tighter than !=, so the 64-bit value is shifted right by IsInGuildShift
        /// first, and any set bit at or above that position counts as being in a guild.
        /// </summary>
        public bool IsInGuild => Reader.ReadInt64(Player + Addresses.IsInGuildOff) >> Addresses.IsInGuildShift != 0;

        public string GuildName
        {
            get
            {
                long guild = Reader.ReadInt64(Base + Addresses.GuildNamePtr);
                // A zero pointer means no guild data, and null is returned instead of reading a
                // string.
                return guild != 0 ? ReadString(guild + Addresses.GuildNameOff) : null;
            }
        }

        public bool GuildbankIsOpen => Reader.ReadByte(Base + Addresses.GuildbankIsOpen) != 0;

        public long GuildCoppers => Reader.ReadInt64(Base + Addresses.GuildCoppers);

        public void Dispose()
        {
            _memory.Dispose();
        }
    }
}
