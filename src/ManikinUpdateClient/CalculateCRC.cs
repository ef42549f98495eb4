/*
 * Computes a 16-bit CRC of a byte array with a table-free shift-and-xor step per byte, starting
 * from 0xFFFF.
 */
namespace ManikinUpdateClient
{
    public class CalculateCRC
    {
        private const ushort CRC_INIT = 0xFFFF;
        private ushort m_CRC;

        private void UpdateCRC(byte val)
        {
            m_CRC = (ushort)((byte)(m_CRC >> 8) | (m_CRC << 8));
            m_CRC ^= val;
            m_CRC ^= (byte)((m_CRC & 0xff) >> 4);
            m_CRC ^= (ushort)(m_CRC << 8 << 4);
            m_CRC ^= (ushort)((m_CRC & 0xff) << 4 << 1);
        }

        public ushort CalcCRC(byte[] data)
        {
            // Reset on each call, so one instance can be reused; an empty array yields 0xFFFF.
            m_CRC = CRC_INIT;

            for (int i = 0; i < data.Length; i++)
            {
                UpdateCRC(data[i]);
            }

            return m_CRC;
        }

    }
}
