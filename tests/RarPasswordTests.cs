using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ReleaseValidator.Tests
{
    // Reads from the news server that tests/newsserver.sh starts, with the unrar stand-in in the working folder
    public class RarPasswordTests
    {
        //Every byte value, so that the chars yEnc escapes are met
        private static readonly byte[] allBytes = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();

        [Fact]
        public void PasswordedArchivesAreNotValid()
        {
            //A RAR inside a RAR, cut short as a first segment is: it ends inside the inner RAR's data
            byte[] nested = Rar(0, "inner.rar", Rar(0, "secret.mkv", new byte[3000], 0x04), 0);
            // The outer archive is 3137 bytes and 1137 remain. The inner archive's headers,
            // including its encrypted entry's header, end at byte 123, so the cut falls inside the
            // 3000 data bytes.
            Array.Resize(ref nested, nested.Length - 2000);

            ReleaseFolder folder = new ReleaseFolder();
            folder.WriteNzb("plain.nzb.gz", "Plain", 2, 1000, Post(Rar(0, "file.bin", allBytes, 0), 0));
            folder.WriteNzb("headers.nzb.gz", "Headers", 2, 1000, Post(Rar(0x80, "file.bin", allBytes, 0), 0));
            folder.WriteNzb("entry.nzb.gz", "Entry", 2, 1000, Post(Rar(0, "file.bin", allBytes, 0x04), 0));
            folder.WriteNzb("nested.nzb.gz", "Nested", 2, 1000, Post(nested, 0));

            String output = Run(folder);

            Assert.True(folder.Has("valid", "plain.nzb.gz"), output);
            Assert.True(folder.Has("notvalid", "headers.nzb.gz"), output);
            Assert.True(folder.Has("notvalid", "entry.nzb.gz"), output);
            Assert.True(folder.Has("notvalid", "nested.nzb.gz"), output);
            // Three NZBs failed RarPassword, one for each archive with a header or entry
            // encryption flag, the nested one included.
            Assert.Contains("RarPassword\t3", output);
        }

        [Fact]
        public void RemovedArticleIsNotValidAndBadCrcIsAnError()
        {
            ReleaseFolder folder = new ReleaseFolder();
            // A Message-ID that was never posted, so its article cannot be fetched.
            folder.WriteNzb("removed.nzb.gz", "Removed", 1, 1000, Guid.NewGuid().ToString("N") + "@releasevalidator.test");
            // Posting with crcError 1 makes the pcrc32 in the yEnc trailer one more than the
            // data's CRC.
            folder.WriteNzb("badcrc.nzb.gz", "BadCrc", 1, 1000, Post(Rar(0, "file.bin", allBytes, 0), 1));

            String output = Run(folder);

            Assert.True(folder.Has("notvalid", "removed.nzb.gz"), output);
            Assert.True(folder.Has("input", "badcrc.nzb.gz"), output);
            Assert.Contains("Error Verifying Release", output);
        }

        private static String Run(ReleaseFolder folder)
        {
            File.CreateSymbolicLink(Path.Combine(folder.FullName, "unrar"), Path.Combine(AppContext.BaseDirectory, "unrar"));
            return folder.Run(ReleaseFolder.Server + "OutputPathNotValid=notvalid\nRunTest=RarPassword\n");
        }

        //A RAR 1.5-4.x archive of one stored entry: mainFlags 0x80 encrypts its headers, fileFlags 0x04 the entry
        private static byte[] Rar(int mainFlags, String name, byte[] data, int fileFlags)
        {
            MemoryStream rar = new MemoryStream();
            rar.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 });
            Block(rar, 0x73, mainFlags, new byte[6]);
            MemoryStream fields = new MemoryStream();
            BinaryWriter w = new BinaryWriter(fields);
            w.Write(data.Length);
            w.Write(data.Length);
            w.Write((byte)0);
            // Crc32 here is System.IO.Hashing's, not the validator's class, which this namespace
            // does not import.
            w.Write(Crc32.HashToUInt32(data));
            w.Write(0x5A210000);
            w.Write((byte)29);
            // Unpack version 29 and method 0x30, the RAR code for storing without compression.
            w.Write((byte)0x30);
            w.Write((ushort)name.Length);
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes(name));
            // Flag 0x8000 marks that data follows the header, its size given by the first field,
            // the packed size.
            Block(rar, 0x74, 0x8000 | fileFlags, fields.ToArray());
            rar.Write(data);
            rar.Write(new byte[] { 0xC4, 0x3D, 0x7B, 0x00, 0x40, 0x07, 0x00 });
            return rar.ToArray();
        }

        private static void Block(MemoryStream rar, int type, int flags, byte[] fields)
        {
            MemoryStream header = new MemoryStream();
            BinaryWriter w = new BinaryWriter(header);
            w.Write((byte)type);
            w.Write((ushort)flags);
            // Counts the 7 fixed bytes (CRC, type, flags, size) plus the fields, so the main block
            // gets 13.
            w.Write((ushort)(7 + fields.Length));
            w.Write(fields);
            // The low 16 bits of the CRC-32 over every header byte after it, which is why the
            // header is built apart first.
            rar.Write(BitConverter.GetBytes((ushort)Crc32.HashToUInt32(header.ToArray())));
            rar.Write(header.ToArray());
        }

        //Posts data yEnc-encoded as one part, its pcrc32 plus crcError, and returns the article's Message-ID
        private static String Post(byte[] data, uint crcError)
        {
            String messageId = Guid.NewGuid().ToString("N") + "@releasevalidator.test";
            StringBuilder body = new StringBuilder("=ypart begin=1 end=" + data.Length + "\r\n");
            for (int i = 0; i < data.Length; i++)
            {
                // Adds 42 modulo 256, then escapes NUL, LF, CR and '=' as '=' and the value plus
                // 64: byte 214 gives 0, written '=@'.
                int c = (data[i] + 42) % 256;
                if (c == 0 || c == '\n' || c == '\r' || c == '=')
                {
                    body.Append('=');
                    c = (c + 64) % 256;
                }
                body.Append((char)c);
                // Breaks the body after every 128 encoded bytes and after the last one, matching
                // line=128.
                if (i % 128 == 127 || i == data.Length - 1)
                {
                    body.Append("\r\n");
                }
            }
            body.Append("=yend size=" + data.Length + " part=1 pcrc32=" + (Crc32.HashToUInt32(data) + crcError).ToString("x8") + "\r\n");
            // Dot-stuffs lines starting with '.', which byte 4 encodes to, and ends the article
            // with a lone '.' line.
            String article = "From: test@releasevalidator.test\r\nNewsgroups: alt.binaries.test\r\nSubject: test\r\nMessage-ID: <" + messageId + ">\r\n\r\n"
                + "=ybegin part=1 line=128 size=" + data.Length + " name=test.rar\r\n" + body.ToString().Replace("\r\n.", "\r\n..") + ".\r\n";

            using (TcpClient client = new TcpClient("localhost", 119))
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.Latin1);
                StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.Latin1);
                writer.AutoFlush = true;
                String response = reader.ReadLine();
                // Each command gets one reply line, and only the last one, to the article, is
                // checked.
                foreach (String command in new[] { "AUTHINFO USER test\r\n", "AUTHINFO PASS test\r\n", "POST\r\n", article })
                {
                    writer.Write(command);
                    response = reader.ReadLine();
                }
                Assert.StartsWith("240", response);
            }
            return messageId;
        }
    }
}
