/*
 * Serializable control message for the data exchange. Type tells the peer what comes next, and for
 * DataTransfer, Length gives the byte count of the payload that follows.
 */
using System;

namespace Gold_Manager.NET
{
    //Служебное сообщение обмена данными
    [Serializable]
    public class NETMessage
    {
        public enum NETMessageType
        {
            Test,
            WaitData,
            DataTransfer,
            NotNewData
        }

        public NETMessageType Type;

        //Сколько байт данных будет передано следом
        public int Length;

        public NETMessage()
        { }

        public NETMessage(NETMessageType type)
        {
            Type = type;
        }

        /// <summary>
        /// Builds the header for a DataTransfer; Length must equal the size of the bytes sent right
        /// after it.
        /// </summary>
        public NETMessage(int length)
        {
            Type = NETMessageType.DataTransfer;
            Length = length;
        }
    }
}
