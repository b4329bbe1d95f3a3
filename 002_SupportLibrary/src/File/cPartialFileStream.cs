/*
 * Opens a FileStream whose Read overload stops returning data at ReadTillPosition, so a caller can
 * read a leading part of a file as if it were the whole content.
 */
using System.IO;

namespace SupportLibrary.File
{
    public class cPartialFileStream : FileStream
    {
        public cPartialFileStream(string path, FileMode mode, FileAccess access, long endPosition, bool seek_from_end) : base(path, mode, access)
        {
            // Reads start from the file's beginning; the limit is computed from the length at
            // construction, so later growth of the file is not readable.
            this.Seek(0, SeekOrigin.Begin);

            if (seek_from_end)
            {
                if (endPosition > 0)
                {
                    endPosition = 0;
                }
                // From the end, endPosition is clamped to [-Length, 0]: with Length 100 and
                // endPosition -10 the limit is 90, and with -500 it is 0.
                if (endPosition < -this.Length)
                {
                    endPosition = -this.Length;
                }
                this.ReadTillPosition = this.Length + endPosition;
            }
            else
            {
                if (endPosition < 0)
                {
                    endPosition = 0;
                }
                if (endPosition > this.Length)
                {
                    endPosition = this.Length;
                }
                this.ReadTillPosition = endPosition;
            }
        }

        public long ReadTillPosition { get; set; }

        public override int Read(byte[] array, int offset, int count)
        {
            // Prevent reading past the end of content
            if (this.Position >= ReadTillPosition)
            {
                return 0;
            }
            if (this.Position + count > ReadTillPosition)
            {
                // The subtraction is below count, which is an int, so the cast cannot overflow; at
                // position 85 with limit 90, a request for 20 reads only 5.
                count = (int)(ReadTillPosition - this.Position);
            }
            return base.Read(array, offset, count);
        }
    }
}
