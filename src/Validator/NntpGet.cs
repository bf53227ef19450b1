/*
 * Downloads Usenet articles by message ID and returns their yEnc-decoded, CRC-checked contents.
 * GetData opens one connection per call, authenticates, selects the group and concatenates the
 * decoded body of each requested message in the order given, then closes the connection.
 * GetArticleBodyData strips the yEnc control lines and takes the expected checksum from the =yend
 * line. It throws when decoding yields nothing or the checksum differs, so a returned chunk has
 * passed the CRC comparison.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Generic;
using NntpClientLib;
using System.Security.Cryptography;

namespace ReleaseValidator.classes
{
    public class NntpGet
    {
        public String Server { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }
        /// <summary>
        /// Holds the server's last response text after GetData, even when GetData throws, so
        /// callers can check status codes such as 430.
        /// </summary>
        public String LastResponce { get; set; }
        
        /// <summary>
        /// An exception from fetching or verifying any article propagates to the caller, and the
        /// bytes of messages already fetched are discarded.
        /// </summary>
        public byte[] GetData(string[] messageIDs, string group) {
            //Setup NNTP client
            Rfc977NntpClientWithExtensions client = new Rfc977NntpClientWithExtensions();
            client.Connect(this.Server);
            client.AuthenticateUser(this.Username, this.Password);
            client.SelectNewsgroup(group);

            System.IO.MemoryStream dataBytes = new System.IO.MemoryStream();
            try
            {
                for (int i = 0; i < messageIDs.Length; i++)
                {
                    byte[] byteChunk = GetArticleBodyData(client, messageIDs[i]);
                    LastResponce = client.LastNntpResponse;
                    dataBytes.Write(byteChunk, 0, byteChunk.Length);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                LastResponce = client.LastNntpResponse;
                client.Close();
            }

            dataBytes.Position = 0;
            return dataBytes.ToArray();
        }

        private byte[] GetArticleBodyData(Rfc977NntpClientWithExtensions client, String messageID)
        {
            // Message IDs arrive without angle brackets and are wrapped here.
            IEnumerable<string> bodyLines = client.RetrieveArticleBody("<" + messageID + ">");
 
            UInt32 crcValue = 0;
            String foundCrcValueString = "";
            StringBuilder msgSB = new StringBuilder();
            int byteCount = 0;
            bool ypartFound = false;

            foreach (String line in bodyLines)
            {
                if (line.StartsWith("=ybegin")) { continue; }
                else if (line.StartsWith("=ypart")) {
                    ypartFound = true;
                    continue;
                }
                else if (line.StartsWith("=yend")) {

                    // For a single-part post, the checksum is the rest of the =yend line after
                    // crc32=, parsed as hex. Once a =ypart line has been seen, the part checksum
                    // after pcrc32= is used instead, because it covers this article alone.
                    if (!ypartFound)
                    {
                        int crcIndex = line.IndexOf("crc32=");
                        if (crcIndex > -1)
                        {
                            foundCrcValueString = line.Substring(crcIndex + "crc32=".Length);
                            crcValue = Convert.ToUInt32(foundCrcValueString, 16);
                        }
                    }
                    else
                    {
                        string pattern = @"pcrc32=([A-Z|0-9]+)";
                        Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                        MatchCollection m = r.Matches(line);

                        if (m.Count == 1)
                        {
                            foundCrcValueString = m[0].Groups[1].Value.Trim();
                            crcValue = Convert.ToUInt32(foundCrcValueString, 16);
                        }
                    }
                    continue;
                }else
                {
                    // Data lines are rejoined with CRLF before decoding.
                    msgSB.Append(line + "\r\n");
                    byteCount += (line.Length + 2);
                }
            }

            DecodeyEnc yency = new DecodeyEnc();
            
            byte[] chunk;
            chunk = yency.DecodeString(msgSB.ToString());

            if (chunk == null || chunk.Length == 0)
            {
                throw new Exception("Error getting article, DecodeyEnc failed on messageID: " + messageID);
            }
            else
            {
                Crc32 crc = new Crc32();
                crc.ComputeHash(chunk);

                uint crc32 = crc.CrcValue;
                // The expected value stays at its initial 0 when no =yend line set it.
                if (crc32 != crcValue)
                {
                    throw new Exception("Error getting article, crc32 does not match on messageID: " + messageID);
                }
                else
                {
                    return chunk;
                }
            }
        }
    }
}
