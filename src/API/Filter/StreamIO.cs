using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lorrono.API.Filter
{
    /// <summary>
    /// Registers managed streams under keys and gives the native side callbacks to use them. The
    /// callback delegates live as long as this object, so their function pointers stay valid while
    /// the native side may call them. Key 0 is never given out, and freeing it does nothing.
    /// </summary>
    internal class StreamIO
    {
        private Dictionary<int, Stream> m_streams = new Dictionary<int, Stream>();
        private int m_lastKey;
        private del_kvStreamOpen m_open;
        private del_kvStreamRead m_read;
        private del_kvStreamWrite m_write;
        private del_kvStreamSeek m_seek;
        private del_kvStreamTell m_tell;
        private del_kvStreamClose m_close;

        /// <summary>
        /// Creates the callback delegates once for all the streams of this object.
        /// </summary>
        public StreamIO()
        {
            m_open = new del_kvStreamOpen(Open);
            m_read = new del_kvStreamRead(Read);
            m_write = new del_kvStreamWrite(Write);
            m_seek = new del_kvStreamSeek(Seek);
            m_tell = new del_kvStreamTell(Tell);
            m_close = new del_kvStreamClose(Close);
        }

        /// <summary>
        /// Registers an input stream; KVInputStreamFree drops it.
        /// </summary>
        public KVInputStream KVInputStreamCreate(Stream stream)
        {
            int key;
            return KVInputStreamCreate(stream, out key);
        }

        /// <summary>
        /// Registers an input stream; KVStreamFree(key) drops it.
        /// </summary>
        public KVInputStream KVInputStreamCreate(Stream stream, out int key)
        {
            key = Register(stream);
            KVInputStream input = new KVInputStream();
            input.key = key;
            input.fpOpen = m_open;
            input.fpRead = m_read;
            input.fpSeek = m_seek;
            input.fpTell = m_tell;
            input.fpClose = m_close;
            return input;
        }

        /// <summary>
        /// Drops the stream of an input record.
        /// </summary>
        public void KVInputStreamFree(KVInputStream input)
        {
            KVStreamFree(input.key);
        }

        /// <summary>
        /// Registers an output stream; KVStreamFree(key) drops it.
        /// </summary>
        public KVOutputStream KVOutputStreamCreate(Stream stream, out int key)
        {
            key = Register(stream);
            KVOutputStream output = new KVOutputStream();
            output.key = key;
            output.fpOpen = m_open;
            output.fpWrite = m_write;
            output.fpSeek = m_seek;
            output.fpTell = m_tell;
            output.fpClose = m_close;
            return output;
        }

        /// <summary>
        /// Drops a key; the stream itself is not closed.
        /// </summary>
        public void KVStreamFree(int key)
        {
            lock (m_streams)
            {
                m_streams.Remove(key);
            }
        }

        private int Register(Stream stream)
        {
            int key = Interlocked.Increment(ref m_lastKey);
            lock (m_streams)
            {
                m_streams[key] = stream;
            }
            return key;
        }

        private Stream Find(int key)
        {
            lock (m_streams)
            {
                Stream stream;
                m_streams.TryGetValue(key, out stream);
                return stream;
            }
        }

        // The callbacks run inside native calls, so no exception may leave them.
        private int Open(int key)
        {
            return Find(key) != null ? 1 : 0;
        }

        private int Read(int key, IntPtr buffer, int size)
        {
            try
            {
                byte[] data = new byte[size];
                int count = Find(key).Read(data, 0, size);
                Marshal.Copy(data, 0, buffer, count);
                return count;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private int Write(int key, IntPtr buffer, int size)
        {
            try
            {
                byte[] data = new byte[size];
                Marshal.Copy(buffer, data, 0, size);
                Find(key).Write(data, 0, size);
                return size;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private int Seek(int key, Int64 offset, int whence)
        {
            try
            {
                Stream stream = Find(key);
                if (!stream.CanSeek)
                {
                    return 0;
                }
                stream.Seek(offset, (SeekOrigin)whence);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private Int64 Tell(int key)
        {
            try
            {
                Stream stream = Find(key);
                return stream.CanSeek ? stream.Position : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// The caller's stream is never closed here.
        /// </summary>
        private int Close(int key)
        {
            return Find(key) != null ? 1 : 0;
        }
    }
}
