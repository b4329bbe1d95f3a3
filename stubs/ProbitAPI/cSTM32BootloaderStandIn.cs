// Stand-in for a device (not to be had here): an STM32 chip in its ROM bootloader, behind a
// Probit. It answers from what it receives: sync 0x7F on an even-parity link, ACK 0x79 / NACK
// 0x1F, complements and XOR checksums checked, GET, GETVERSION, GETID, READMEMORY, WRITEMEMORY,
// global ERASE or EXTENDEDERASE, the EXTENDED_SPECIAL write and WRITEUNPROTECT (which restarts
// it). Its flash starts at 0x08000000.

using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace ProbitAPI
{
    public class cSTM32BootloaderStandIn : cDeviceStandIn
    {
        const byte ACK = 0x79;
        const byte NACK = 0x1F;
        const byte PROTOCOL_VERSION = 0x31;
        const uint FLASH_BASE_ADDRESS = 0x08000000;

        private enum eState
        {
            COMMAND,
            READ_ADDRESS,
            READ_LENGTH,
            WRITE_ADDRESS,
            WRITE_DATA,
            ERASE,
            SPECIAL_SUB_COMMAND,
            SPECIAL_ADDRESS,
            SPECIAL_DATA
        }

        private ushort m_product_id;
        private bool m_extended_erase;
        private byte[] m_flash;
        private uint? m_bootloader_id_address = null;
        private byte m_bootloader_id = 0x90;

        private bool m_synchronised = false;
        private eState m_state = eState.COMMAND;
        private List<byte> m_frame = new List<byte>();
        private int m_frame_length;
        private uint m_address;

        /// <summary>
        /// The bootloader-ID byte sits where the updater reads it for the product IDs 0x0413 and
        /// 0x0450; another product ID has none.
        /// </summary>
        public cSTM32BootloaderStandIn(ushort product_id, int flash_size, bool extended_erase)
        {
            m_product_id = product_id;
            m_extended_erase = extended_erase;
            m_flash = new byte[flash_size];
            for (int i = 0; i < m_flash.Length; i++)
            {
                m_flash[i] = 0xFF;
            }
            if (product_id == 0x0413)
            {
                m_bootloader_id_address = 0x1FFF77DE;
            }
            else if (product_id == 0x0450)
            {
                m_bootloader_id_address = 0x1FF1E7FE;
            }
        }

        public byte[] GetFlash()
        {
            lock (this)
            {
                return (byte[])m_flash.Clone();
            }
        }

        protected override void OnConnect()
        {
            Restart();
        }

        private void Restart()
        {
            m_synchronised = false;
            ExpectCommand();
        }

        private void Expect(eState state, int length)
        {
            m_frame.Clear();
            m_state = state;
            m_frame_length = length;
        }

        private void ExpectCommand()
        {
            Expect(eState.COMMAND, 2);
        }

        protected override void OnReceive(byte[] data)
        {
            foreach (byte value in data)
            {
                if (m_synchronised == false)
                {
                    // Until the sync byte comes, the chip only measures the line; on a link
                    // without even parity it never sees a valid 0x7F.
                    if (value == 0x7F && m_parity == Parity.Even)
                    {
                        m_synchronised = true;
                        ExpectCommand();
                        Answer(ACK);
                    }
                    continue;
                }
                m_frame.Add(value);
                if (m_frame.Count == m_frame_length)
                {
                    byte[] frame = m_frame.ToArray();
                    m_frame.Clear();
                    OnFrame(frame);
                }
            }
        }

        /// <summary>
        /// A whole frame of the state. The data frames of WRITEMEMORY and of the EXTENDED_SPECIAL
        /// write start with their length: they are taken up to it first, then kept and taken to
        /// their end, their XOR covering the length bytes too.
        /// </summary>
        private void OnFrame(byte[] frame)
        {
            switch (m_state)
            {
                case eState.COMMAND:
                    {
                        OnCommand(frame);
                        break;
                    }
                case eState.READ_ADDRESS:
                    {
                        OnAddress(frame, eState.READ_LENGTH, 2);
                        break;
                    }
                case eState.READ_LENGTH:
                    {
                        OnReadLength(frame);
                        break;
                    }
                case eState.WRITE_ADDRESS:
                    {
                        OnAddress(frame, eState.WRITE_DATA, 1);
                        break;
                    }
                case eState.WRITE_DATA:
                    {
                        if (frame.Length == 1)
                        {
                            m_frame.AddRange(frame);
                            m_frame_length = frame[0] + 3;
                        }
                        else
                        {
                            WriteFlash(frame, 1, frame[0] + 1);
                        }
                        break;
                    }
                case eState.ERASE:
                    {
                        OnErase(frame);
                        break;
                    }
                case eState.SPECIAL_SUB_COMMAND:
                    {
                        OnSpecialSubCommand(frame);
                        break;
                    }
                case eState.SPECIAL_ADDRESS:
                    {
                        OnSpecialAddress(frame);
                        break;
                    }
                case eState.SPECIAL_DATA:
                    {
                        if (frame.Length == 2)
                        {
                            m_frame.AddRange(frame);
                            m_frame_length = ((frame[0] << 8) | frame[1]) + 3;
                        }
                        else if (WriteFlash(frame, 2, frame.Length - 3) == true)
                        {
                            Answer(ACK);
                        }
                        break;
                    }
            }
        }

        private static byte Xor(byte[] frame, int count)
        {
            byte ret = 0;
            for (int i = 0; i < count; i++)
            {
                ret ^= frame[i];
            }
            return ret;
        }

        private static bool IsComplemented(byte[] frame)
        {
            return frame[1] == (byte)~frame[0];
        }

        private void Nack()
        {
            ExpectCommand();
            Answer(NACK);
        }

        private void OnCommand(byte[] frame)
        {
            if (IsComplemented(frame) == false)
            {
                Nack();
                return;
            }
            byte erase_command = m_extended_erase ? (byte)0x44 : (byte)0x43;
            switch (frame[0])
            {
                case 0x00:
                    {
                        byte[] commands = new byte[] { 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, erase_command, 0x51, 0x63, 0x73, 0x82, 0x92 };
                        Answer(ACK, (byte)commands.Length, PROTOCOL_VERSION);
                        Answer(commands);
                        Answer(ACK);
                        break;
                    }
                case 0x01:
                    {
                        Answer(ACK, PROTOCOL_VERSION, 0x00, 0x00, ACK);
                        break;
                    }
                case 0x02:
                    {
                        Answer(ACK, 0x01, (byte)(m_product_id >> 8), (byte)m_product_id, ACK);
                        break;
                    }
                case 0x11:
                    {
                        Expect(eState.READ_ADDRESS, 5);
                        Answer(ACK);
                        break;
                    }
                case 0x31:
                    {
                        Expect(eState.WRITE_ADDRESS, 5);
                        Answer(ACK);
                        break;
                    }
                case 0x43:
                case 0x44:
                    {
                        if (frame[0] != erase_command)
                        {
                            Nack();
                            break;
                        }
                        Expect(eState.ERASE, frame[0] == 0x43 ? 2 : 3);
                        Answer(ACK);
                        break;
                    }
                case 0x51:
                    {
                        Expect(eState.SPECIAL_SUB_COMMAND, 2);
                        Answer(ACK);
                        break;
                    }
                case 0x73:
                    {
                        Answer(ACK, ACK);
                        Restart();
                        break;
                    }
                default:
                    {
                        Nack();
                        break;
                    }
            }
        }

        private bool TakeAddress(byte[] frame, int offset)
        {
            if (Xor(frame, frame.Length - 1) != frame[frame.Length - 1])
            {
                return false;
            }
            m_address = ((uint)frame[offset] << 24) | ((uint)frame[offset + 1] << 16) | ((uint)frame[offset + 2] << 8) | frame[offset + 3];
            return true;
        }

        /// <summary>
        /// Index into the flash for a range, or -1 when the range lies outside it.
        /// </summary>
        private long FlashOffset(uint address, int length)
        {
            long offset = (long)address - FLASH_BASE_ADDRESS;
            if (offset < 0 || offset + length > m_flash.Length)
            {
                return -1;
            }
            return offset;
        }

        /// <summary>
        /// The address frame of READMEMORY and WRITEMEMORY: four address bytes and their XOR.
        /// </summary>
        private void OnAddress(byte[] frame, eState next_state, int next_length)
        {
            if (TakeAddress(frame, 0) == false)
            {
                Nack();
                return;
            }
            Expect(next_state, next_length);
            Answer(ACK);
        }

        private void OnReadLength(byte[] frame)
        {
            int length = frame[0] + 1;
            long offset = FlashOffset(m_address, length);
            if (IsComplemented(frame) == false)
            {
                Nack();
            }
            else if (offset >= 0)
            {
                byte[] answer = new byte[length];
                Array.Copy(m_flash, offset, answer, 0, length);
                ExpectCommand();
                Answer(ACK);
                Answer(answer);
            }
            else if (m_address == m_bootloader_id_address && length == 1)
            {
                ExpectCommand();
                Answer(ACK, m_bootloader_id);
            }
            else
            {
                Nack();
            }
        }

        /// <summary>
        /// frame holds the length bytes from index 0, the data from data_offset on and the XOR of
        /// all of them as its last byte. Programming flash only clears bits, as on the chip.
        /// </summary>
        private bool WriteFlash(byte[] frame, int data_offset, int length)
        {
            long offset = FlashOffset(m_address, length);
            if (Xor(frame, frame.Length - 1) != frame[frame.Length - 1] || offset < 0)
            {
                Nack();
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                m_flash[offset + i] &= frame[data_offset + i];
            }
            ExpectCommand();
            Answer(ACK);
            return true;
        }

        private void OnErase(byte[] frame)
        {
            bool global_erase = (frame.Length == 2) ? (frame[0] == 0xFF && frame[1] == 0x00) : (frame[0] == 0xFF && frame[1] == 0xFF && frame[2] == 0x00);
            if (global_erase == false)
            {
                // Only a global erase is accepted here; a list of pages gets NACK, unlike the
                // chip, which erases the pages listed.
                Nack();
                return;
            }
            for (int i = 0; i < m_flash.Length; i++)
            {
                m_flash[i] = 0xFF;
            }
            ExpectCommand();
            Answer(ACK);
        }

        private void OnSpecialSubCommand(byte[] frame)
        {
            if (IsComplemented(frame) == false || frame[0] != 0x31)
            {
                Nack();
                return;
            }
            Expect(eState.SPECIAL_ADDRESS, 7);
            Answer(ACK);
        }

        private void OnSpecialAddress(byte[] frame)
        {
            if (frame[0] != 0x00 || frame[1] != 0x04 || TakeAddress(frame, 2) == false)
            {
                Nack();
                return;
            }
            Expect(eState.SPECIAL_DATA, 2);
            Answer(ACK);
        }
    }
}
