/*
 * A fixed-size circular buffer that keeps the newest elements and, once full, overwrites the
 * oldest while handing it back to the caller. Elements are addressed either relative to the oldest
 * one (zero index) or by an absolute index that keeps counting up as old elements are dropped.
 * m_min_index holds the absolute index of the oldest stored element. The query and update methods,
 * except GetLength and GetCapacity, lock on the storage array. The private Unlocked helpers are
 * for code that already holds that lock.
 */
using System;
using System.Windows.Forms;
using System.Runtime;

namespace SupportLibrary.Ringbuffer
{
    public class cRingbuffer<T>
    {
        /// <summary>
        /// Count of stored elements, from 0 to m_capacity. The write position always equals
        /// (m_read_pos + m_length) % m_capacity.
        /// </summary>
        private int m_length;
        private int m_max_index;
        private int m_min_index; // to allow simple reindex when reaching the end of the ringbuffer
        private int m_write_pos;
        /// <summary>
        /// Array slot of the oldest element, which is zero index 0.
        /// </summary>
        private int m_read_pos;
        private int m_capacity;
        private T[] m_ringbuffer;

        /*
        default constructor:
        the ringbuffer will shrink the number of elements if there are no more resoures available
        num_target_elements is only a target.
        */
        public cRingbuffer(int num_target_elements)
        {
            // On any allocation exception the request is halved and retried, for example
            // 1,000,000, then 500,000, then 250,000. The real capacity may therefore be smaller
            // than asked, and GetCapacity reports it.
            bool done = false;
            while ( done == false )
            {
               try
               {
                    // throws in case not enought mem is available
                    m_ringbuffer = new T[num_target_elements];
                    done = true;
               }
               catch
               {
                   // try to allocate less
                   num_target_elements = num_target_elements / 2;
                   done = false;
                   if ( num_target_elements <= 0 )
                   {
                        done = true;
                   }
               }
            }

            m_capacity = m_ringbuffer.Length;
            m_length = 0;
            m_write_pos = 0;
            m_read_pos = 0;
            // Absolute indexes start at 0 for the first element ever added.
            m_min_index = 0;
            m_max_index = -1;

            GC.Collect();
        }

        // query functions
        public bool GetElementByZeroIndex(int index, ref T element)
        {
            lock (m_ringbuffer)
            {
                if ( (index >= 0) && (index < m_length) && (m_capacity > 0) )
                {
                    // The offset from the oldest element wraps round the array. With capacity 4
                    // and m_read_pos 3, index 2 lands in slot (2 + 3) % 4 = 1.
                    int buffer_index = (index + m_read_pos) % m_capacity;
                    element = m_ringbuffer[buffer_index];
                    return true;
                }
            }
            return false;
        }

        public bool GetElementByAbsoluteIndex(int abs_index, ref T element)
        {
            lock (m_ringbuffer)
            {
                // After six adds to a capacity-4 buffer, the two oldest elements were overwritten
                // and m_min_index is 2. Absolute index 5 then maps to zero index 3, the newest,
                // and indexes of dropped elements give false.
                int index = abs_index - m_min_index;
                if ((index >= 0) && (index < m_length) && (m_capacity > 0))
                {
                    int buffer_index = (index + m_read_pos) % m_capacity;
                    element = m_ringbuffer[buffer_index];
                    return true;
                }
            }
            return false;
        }

        public bool GetLastElement(ref int index, ref int abs_index, ref T element)
        {
            lock (m_ringbuffer)
            {
                // index and abs_index are written even when the buffer is empty, as -1 and
                // m_min_index - 1. element is only written when true is returned.
                index = m_length - 1;
                abs_index = index + m_min_index;
                if ((index >= 0) && (m_capacity > 0))
                {
                    int buffer_index = (index + m_read_pos) % m_capacity;
                    element = m_ringbuffer[buffer_index];
                    return true;
                }
            }
            return false;
        }

        public bool GetLastElement(ref T element)
        {
            lock (m_ringbuffer)
            {
                int index = m_length - 1;
                if ((index >= 0) && (m_capacity > 0))
                {
                    int buffer_index = (index + m_read_pos) % m_capacity;
                    element = m_ringbuffer[buffer_index];
                    return true;
                }
            }
            return false;
        }

        public int GetLastElementAbsoluteIndex()
        {
            lock (m_ringbuffer)
            {
                // An empty buffer yields m_min_index - 1 here, not a sentinel.
                return (m_length - 1 + m_min_index);
            }
        }

        public bool GetFirstElement(ref int abs_index, ref T element)
        {
            lock (m_ringbuffer)
            {
                int index = 0;
                abs_index = m_min_index;
                if ((index >= 0) && (index < m_length) && (m_capacity > 0))
                {
                    int buffer_index = (index + m_read_pos) % m_capacity;
                    element = m_ringbuffer[buffer_index];
                    return true;
                }
            }
            return false;
        }
        
        public bool GetFirstElement(ref T element)
        {
            lock (m_ringbuffer)
            {
                int index = 0;
                if ((index >= 0) && (index < m_length) && (m_capacity > 0))
                {
                    int buffer_index = (index + m_read_pos) % m_capacity;
                    element = m_ringbuffer[buffer_index];
                    return true;
                }
            }
            return false;
        }

        public int GetFirstElementAbsoluteIndex()
        {
            lock (m_ringbuffer)
            {
                if ( m_length > 0 )
                {
                    // Unlike GetLastElementAbsoluteIndex, an empty buffer gives -1 here.
                    return m_min_index;
                }
            }
            return -1;
        }

        public int GetLength()
        {
            // Read without the lock, so the value can be stale while another thread adds or
            // clears.
            return m_length;
        }

        public int GetCapacity()
        {
            return m_capacity;
        }

        public bool AddElement(T element, ref bool clear_element, ref T cleared_element)
        {
            lock ( m_ringbuffer )
            {
                // While there is room, the element goes into the free slot after the newest.
                if ( (m_length < m_capacity) && ( m_capacity > 0 ))
                {
                    m_ringbuffer[m_write_pos] = element;
                    m_write_pos = (m_write_pos + 1) % m_capacity;
                    m_max_index = m_max_index + 1;
                    m_length = m_length + 1;
                }
                else if ((m_length == m_capacity) && (m_capacity > 0))
                {
                    // When full, the oldest element is returned through cleared_element, and the
                    // read position moves past it before its slot is overwritten (the write slot
                    // when full); m_length stays at m_capacity. clear_element is only ever set to
                    // true, so callers must reset it before each call.
                    GetFirstElementUnlocked(ref cleared_element);
                    clear_element = true;
                    m_read_pos = (m_read_pos + 1) % m_capacity;
                    m_ringbuffer[m_write_pos] = element;
                    m_write_pos = (m_write_pos + 1) % m_capacity;
                    m_max_index = m_max_index + 1;
                    m_min_index = m_min_index + 1;
                }
            }
            // True is returned even when nothing was stored, which only happens when capacity is
            // 0.
            return true;
        }

        public bool ClearFirstElements(int num_elements)
        {
            lock (m_ringbuffer)
            {
                // num_elements must be 1 to m_length, otherwise nothing changes and false is
                // returned. m_write_pos is untouched, and the freed slots are filled again by
                // later adds.
                if ( (num_elements > 0) && (num_elements <= m_length) )
                {
                    m_read_pos = (m_read_pos + num_elements) % m_capacity;
                    m_min_index = m_min_index + num_elements;
                    m_length = m_length - num_elements;
                    return true;
                }
            }
            return false;
        }

        public void Clear()
        {
            lock ( m_ringbuffer )
            {
                // Only positions and counters are reset. Stored references stay in the array until
                // overwritten, and absolute indexing restarts at 0.
                m_length  = 0;
                m_write_pos = 0;
                m_read_pos = 0;
                m_max_index = -1;
                m_min_index = 0;
            }
            return;
        }


        // mutex locker free
        private bool GetElementByZeroIndexUnlocked(int index, ref T element)
        {
            // The Unlocked helpers repeat the locked lookups without taking the lock. Callers must
            // already hold the lock on m_ringbuffer, as AddElement does when it calls
            // GetFirstElementUnlocked.
            if ((index >= 0) && (index < m_length) && (m_capacity > 0))
            {
                int buffer_index = (index + m_read_pos) % m_capacity;
                element = m_ringbuffer[buffer_index];
                return true;
            }
            return false;
        }

        private bool GetFirstElementUnlocked(ref T element)
        {
            int index = 0;
            if ((index >= 0) && (index < m_length) && (m_capacity > 0))
            {
                int buffer_index = (index + m_read_pos) % m_capacity;
                element = m_ringbuffer[buffer_index];
                return true;
            }
            return false;
        }

        private bool GetLastElementUnlocked(ref T element)
        {
            int index = m_length - 1;
            if ((index >= 0) && (m_capacity > 0))
            {
                int buffer_index = (index + m_read_pos) % m_capacity;
                element = m_ringbuffer[buffer_index];
                return true;
            }
            return false;
        }
    }
}
