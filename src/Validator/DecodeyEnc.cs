/*
 * Decodes yEnc text to bytes: CR and LF are skipped, an unescaped '=' escapes the next char, and
 * each char loses 42, plus 64 more when escaped.
 */
using System;
using System.IO;

namespace ReleaseValidator.classes
{
    public class DecodeyEnc
    {
        public byte[] DecodeString(String yEncText)
        {
            MemoryStream decoded = new MemoryStream();
            bool escaped = false;
            foreach (char c in yEncText)
            {
                if (c == '\r' || c == '\n') { continue; }
                if (c == '=' && !escaped)
                {
                    escaped = true;
                    continue;
                }
                int value = escaped ? c - 64 - 42 : c - 42;
                // Adding 256 keeps the value non-negative: '(' (40) gives -2, which is written as
                // 254.
                decoded.WriteByte((byte)((value + 256) % 256));
                escaped = false;
            }
            return decoded.ToArray();
        }
    }
}
