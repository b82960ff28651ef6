/*
 * Serves bytes from an in-memory array given by setData through one read index: get returns the
 * next byte, eof reports when the index reaches the array length, and read copies up to
 * keyValueBytes bytes into a char array.
 */
using System;

namespace TelmeVik.Model
{
#pragma warning disable 414   // this's just a C++ -> CSharp translation placeholder right now

    public class IBufferStream
    {
        public IBufferStream()
        {
            Console.WriteLine("IBufferStream");
        }

        public void setData(ref byte[] newData)
        {
            this.data = newData;
        }

        // compatibility
        public void open(string filename, String mode)
        {
            ;
        }

        public int get()
        {
            int ret = 0;
            // There is no bounds check here, so callers must test eof first, since reading past
            // the end throws IndexOutOfRangeException.
            uint tmp = this.data[this.ix];
            ret = (int)tmp;
            this.ix++;
            return ret;
        }

        public bool good()
        {
            return true;
        }

        public bool bad()
        {
            if (this.ix > this.data.Length)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true once every byte has been read.
        /// </summary>
        public bool eof()
        {
            if (this.ix >= this.data.Length)
            {
                return true;
            }

            return false;
        }

        public void read(char[] buf, ref int keyValueBytes)
        {
            if (buf == null)
            {
                throw new ArgumentNullException("buf");
            }
       
            for (int i = 0; i < keyValueBytes; i++)
            {
                // Stops early when the data runs out, leaving the rest of buf unchanged;
                // keyValueBytes is not updated with the count copied.
                if (this.ix >= this.data.Length)
                {
                    return;
                }

                buf[i] = (char)this.data[this.ix++];
            }
        }

        private int ix;
        private byte[] data;
    }
}
