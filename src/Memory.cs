/*
 * Wraps a MemoryReader. SetPID opens the given process and caches the reader's Base in
 * BaseAddress, which is zero until then. Dispose and Close forward to the reader.
 */
using System;

namespace Gold_Manager
{
    class Memory
    {
        public MemoryReader reader;
        public Int64 BaseAddress;

        public Memory()
        {
            this.reader = new MemoryReader();
        }

        public void SetPID(int ProcessID)
        {
            this.reader.OpenProcess(ProcessID);
            this.BaseAddress = this.reader.Base;
        }

        public void Dispose()
        {
            this.reader.Dispose();
        }

        public void Close()
        {
            this.reader.Close();
        }

    }
}
