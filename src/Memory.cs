using System;

namespace Gold_Manager
{
    class Memory
    {
        public MemoryReader process;
        public Int64 BaseAddress;

        public Memory()
        {
            this.process = new MemoryReader();
        }

        public void SetPID(int ProcessID)
        {
            this.process.OpenProcess(ProcessID);
            this.BaseAddress = this.process.Base;
        }

        public void Dispose()
        {
            this.process.Dispose();
        }

        public void Close()
        {
            this.process.Close();
        }

    }
}
