// Replacement for NntpClientLib, which NuGet does not serve: a small NNTP client over TCP (port 119)
// holding only the members that ReleaseValidator's NntpGet calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NntpClientLib
{
    public class Rfc977NntpClientWithExtensions
    {
        private TcpClient connection;
        private StreamReader reader;
        private StreamWriter writer;

        public String LastNntpResponse { get; private set; }

        public void Connect(String server)
        {
            connection = new TcpClient(server, 119);
            //Latin-1 reads each byte of a yEnc body as one char
            reader = new StreamReader(connection.GetStream(), Encoding.Latin1);
            writer = new StreamWriter(connection.GetStream(), Encoding.Latin1);
            writer.NewLine = "\r\n";
            writer.AutoFlush = true;
            ReadResponse();
        }

        public void AuthenticateUser(String user, String password)
        {
            SendCommand("AUTHINFO USER " + user);
            SendCommand("AUTHINFO PASS " + password);
        }

        public void SelectNewsgroup(String group)
        {
            SendCommand("GROUP " + group);
        }

        public IEnumerable<String> RetrieveArticleBody(String messageId)
        {
            SendCommand("BODY " + messageId);
            List<String> lines = new List<String>();
            String line = reader.ReadLine();
            while (line != null && line != ".")
            {
                //Undo dot-stuffing
                lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
                line = reader.ReadLine();
            }
            return lines;
        }

        public void Close()
        {
            SendCommand("QUIT");
            connection.Close();
        }

        private void SendCommand(String command)
        {
            writer.WriteLine(command);
            ReadResponse();
        }

        private void ReadResponse()
        {
            LastNntpResponse = reader.ReadLine();
            if (LastNntpResponse == null || (LastNntpResponse[0] != '2' && LastNntpResponse[0] != '3'))
            {
                throw new Exception("NNTP error : " + LastNntpResponse);
            }
        }
    }
}
