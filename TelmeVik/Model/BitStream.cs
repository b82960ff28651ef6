/*
 * Reads fixed-width bit fields, most significant bit first, from bytes pulled one at a time from
 * an IBufferStream, keeping the unread low bits of the current byte between calls.
 */
namespace TelmeVik.Model
{
    public class BitStream
    {
        private static void assert(bool expr)
        {
        }

        public BitStream(ref IBufferStream ibs)
        {
            this.m_is = ibs;
        }

        public uint read(int n)
        {
            assert(this.m_is != null);
            assert(n <= 32);

            uint ret = 0;

            while (n != 0)
            {
                if (this.m_available == 0)
                {
                    this.m_buffer = (byte)this.m_is.get();
                    this.m_available = 8;
                }

                // Takes as many bits as are still needed or left in the byte; e.g. read(5) with 3
                // available takes the low 3 bits, then loads a new byte and appends its top 2 bits
                // below them.
                int cnt = (n > this.m_available) ? this.m_available : n;
                uint mask = 1u;
                uint newRet = ret << cnt;
                uint shift = (uint)(this.m_available - cnt);
                uint tmp = this.m_buffer;
                uint val = tmp >> (int)shift;
                uint and = ((mask << cnt) - mask);
                uint oldRet = val & and;
                ret = newRet | oldRet;
                this.m_available = this.m_available - cnt;
                n = n - cnt;
            }

            return ret;
        }

        public bool good()
        {
            return false;
        }

        private IBufferStream m_is;
        private byte m_buffer;
        private int m_available;
    }
}
