/*
 * Holds one baseboard message and converts it to and from its wire form. The wire form is a 7-byte
 * header followed by the payload. The header holds a big-endian 16-bit payload length, then the
 * counter, revision, message type, class ID and message ID. The two byte-array constructors parse
 * received bytes, and SerializePacket produces bytes to send.
 */
using System;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    public class DataPacket
    {
        byte m_Ctr;
        /// <summary>
        /// The revision is static, so it is shared by every instance. Parsing any packet overwrites
        /// it, and SerializePacket writes the last value parsed, or 0 before any packet has been
        /// parsed.
        /// </summary>
        static byte m_Revision;
        byte m_TypeOfMessage;
        byte m_ClassID;
        byte m_MsgID;
        byte[] m_Data;

        public DataPacket(byte pckCtr, byte messageType, byte ClassID, byte messageID, byte[] dataToSend)
        {
            this.m_Ctr = pckCtr;
            this.m_TypeOfMessage = messageType;
            this.m_ClassID = ClassID;
            this.m_MsgID = messageID;
            this.m_Data = dataToSend;
        }
        /// <summary>
        /// Any bytes after the 7-byte header plus payload are ignored. For example, length bytes
        /// 0x01,0x02 give 258, so at least 265 bytes must be present or the constructor throws.
        /// </summary>
        public DataPacket(byte[] serializedString)
        {
            if (serializedString.Length < 7)
                throw new Exception("Incomplete DataPacket received");

            UInt16 dataLength = (UInt16)(serializedString[0] << 8);
            dataLength += serializedString[1];
            if (serializedString.Length < 7 + dataLength)
                throw new Exception("Incomplete DataPacket received");

            m_Ctr = serializedString[2];
            m_Revision = serializedString[3];
            m_TypeOfMessage = serializedString[4];
            m_ClassID = serializedString[5];
            m_MsgID = serializedString[6];


            m_Data = new byte[dataLength];
            for (int i = 0; i < dataLength; i++ )
            {
                    m_Data[i] = serializedString[7 + i];
            }

        }
        /// <summary>
        /// Works like the constructor above, but also reports how many bytes this packet took (7
        /// plus the payload length). A buffer holding several packets back to back can therefore be
        /// split by advancing this count.
        /// </summary>
        public DataPacket(byte[] serializedString, ref int bytesUsed)
        {
            if (serializedString.Length < 7)
                throw new Exception("Incomplete DataPacket received");

            UInt16 dataLength = (UInt16)(serializedString[0] << 8);
            dataLength += serializedString[1];
            if (serializedString.Length < 7 + dataLength)
                throw new Exception("Incomplete DataPacket received");

            m_Ctr = serializedString[2];
            m_Revision = serializedString[3];
            m_TypeOfMessage = serializedString[4];
            m_ClassID = serializedString[5];
            m_MsgID = serializedString[6];


            m_Data = new byte[dataLength];
            for (int i = 0; i < dataLength; i++)
            {
                m_Data[i] = serializedString[7 + i];
            }
            bytesUsed = 7 + dataLength;

        }
        public byte[] SerializePacket()
        {
            // The limit follows from the two-byte length field in the header.
            if (m_Data.Length > 0xFFFF)
                throw new Exception("DataPacket m_Data field to long");

            byte[] serializedString = new byte[m_Data.Length + 7];          //Serialized string is data length + 7
            serializedString[0] = (byte)((m_Data.Length & 0xFF00) >> 8);    //Add high byte of data length
            serializedString[1] = (byte)(m_Data.Length & 0x00FF);           //Add low byte of data length
            serializedString[2] = m_Ctr;                                    //Add packet counter
            serializedString[3] = m_Revision;                               //Add revision
            serializedString[4] = m_TypeOfMessage;                          //Add type of message
            serializedString[5] = m_ClassID;                                //Add class ID
            serializedString[6] = m_MsgID;                                  //Add message ID

            m_Data.CopyTo(serializedString, 7);                             //Add payload

            return serializedString;
        }

        public byte getClassId { get { return m_ClassID; } }
        public byte getMsgId { get { return m_MsgID; } }
        /// <summary>
        /// Returns the internal array itself, so changes made by a caller alter this packet's
        /// payload.
        /// </summary>
        public byte[] getData { get { return m_Data; } }

    }
}
