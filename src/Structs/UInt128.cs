using System;
using System.Runtime.InteropServices;

namespace Gold_Manager.Structs
{
    //128-битное значение из памяти игры (GUID объекта), сравнивается целиком
    [StructLayout(LayoutKind.Sequential)]
    public struct UInt128
    {
        public UInt64 Low;
        public UInt64 High;
    }
}
