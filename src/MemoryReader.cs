/*
 * Reads values out of another running process's memory through the kernel32 ReadProcessMemory
 * call. Addresses holds fixed addresses and offsets together with the single game build string
 * they belong to. MemoryReader keeps a Process and its handle, and OpenProcess must run before any
 * read. Every typed reader (byte, integers, string, struct) goes through Read, which throws a
 * Win32Exception when the call fails. Dispose or the finalizer closes the process object.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Gold_Manager.Structs;

namespace Gold_Manager
{
    //Содержит адреса памяти
    public static class Addresses
    {
        //BNet ID и имя аккаунта WoW
        public static long BNetId = 0x275B980;
        public static long WowAccount = 0x27BD5D0;

        //Реалм
        public static long RealmName = 0x256D9B0;
        public static int RealmNameOff = 928;

        //Имя ГЛ:
        public static long MyName = 0x256E638;

        //Instance of the base ObjectManager object.
        public static long ObjectManagerBase = 0x26615D0;

        //Первый объект
        public static int ObjManagerFirstObject = 0x200;

        //Следующие объект
        public static int ObjectNextOffset = 0x1F0;

        //Взять ГУИД
        public static int PlayerGUIDOffset = 0x220;

        //Имя гильдии смещение 0x54 от pointer if pointer if valid. 
        public static long GuildNamePtr = 0x226A590;
        public static int GuildNameOff = 0x54;

        //GameFrameOpenState
        public static long GuildbankIsOpen = 0x272EEB0;
        
        //Средства в банке
        public static long GuildCoppers = 0x272EFD8;


        //GameIsInGuild
        public static int IsInGuildOff = 0x16D0;
        public static int IsInGuildShift = 0x3A;

        //Версия игры
        public static long GameBuild = 0x1ECA53C;
        /// <summary>
        /// This build string is the one the addresses above are paired with.
        /// </summary>
        public static string SupportGame = "29981";//Здесь указывается версия которая поддерживается
        
        public static long GameState = 0x26FA0E4;
        public static long IsLoadingOrConnecting = 0x256B9B0;
    }

    //Функционал частный - работа с памятью
    public class MemoryReader : IDisposable
    {
        Process _process;
        IntPtr _hProcess = IntPtr.Zero;
        bool _processIsOpen = false;

        /// <summary>
        /// This is computed on each access from the main module, so it needs an opened process and
        /// throws while _process is null.
        /// </summary>
        public long Base => (long)_process.MainModule.BaseAddress;

        public MemoryReader()
        {}

        public MemoryReader(Process process)
        {
            OpenProcess(process);
        }
        
        /// <summary>
        /// Any previously opened Process is closed before the new id is looked up. GetProcessById
        /// throws if no process has that id.
        /// </summary>
        public void OpenProcess(int pid)
        {
            if (_processIsOpen)
            {
                _process.Close();
                _processIsOpen = false;
            }

            OpenProcess(Process.GetProcessById(pid));
        }

        ~MemoryReader()
        {
            // Процесс не открыт, если OpenProcess не дошел до конца
            _process?.Close();
            _process?.Dispose();
            _hProcess = IntPtr.Zero;
        }

        /// <summary>
        /// The handle belongs to the Process object, so closing or disposing _process also ends its
        /// use.
        /// </summary>
        void OpenProcess(Process process)
        {
            _process = process;
            _hProcess = process.Handle;
            _processIsOpen = true;
        }


        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, long lpBaseAddress, [Out] byte[] lpBuffer, IntPtr nSize, IntPtr lpNumberOfBytesRead);

        public byte[] Read(long offset, Int32 length)
        {
            byte[] buff = new byte[length];
            // A null byte-count pointer is passed, so a partial read is never reported. A failure
            // becomes an exception that carries the last Win32 error code.
            if (!ReadProcessMemory(_hProcess, offset, buff, new IntPtr(length), IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return buff;
        }

        public string ReadUtf8String(long offset, uint maxLen)
        {
            byte[] buff = Read(offset, (int)maxLen);
            // The whole maxLen range must be readable, and the result is cut at the first zero
            // byte. For example, the bytes 41 42 00 43 decode to "AB", and a buffer with no zero
            // byte is decoded in full.
            return Encoding.UTF8.GetString(buff.TakeWhile(ret => ret != 0).ToArray());
        }

        public byte ReadByte(long offset)
        { return Read(offset, 1)[0]; }

        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on x86 and x64.
        /// </summary>
        public Int32 ReadInt(long offset)
        { return BitConverter.ToInt32( Read(offset, 4), 0); }

        public UInt32 ReadUInt(long offset)
        { return BitConverter.ToUInt32(Read(offset, 4), 0); }

        public Int64 ReadInt64(long offset)
        { return BitConverter.ToInt64(Read(offset, 8), 0); }

        public UInt128 ReadUInt128(long dwAddress)
        {
            return ReadStruct<UInt128>(dwAddress);
        }

        public T ReadStruct<T>(long dwAddress)
            where T : struct
        {
            // The size comes from the marshaling layout of T, so field layout attributes on T
            // decide how many bytes are read.
            int byteCount = Marshal.SizeOf(typeof(T));

            var readBytes = Read(dwAddress, byteCount);

            // The buffer is pinned so its address stays fixed while PtrToStructure copies from it.
            // It is freed right after the copy.
            var handle = GCHandle.Alloc(readBytes, GCHandleType.Pinned);
            var structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();

            return structure;
        }

        /// <summary>
        /// This throws if no process was ever opened, because _process is still null.
        /// </summary>
        public void Dispose()
        {
            _process.Close();
            _process.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This closes only the Process object and leaves this reader undisposed.
        /// </summary>
        public void Close()
        {
            _process.Close();
        }
    }
}
