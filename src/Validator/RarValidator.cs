/*
 * Inspects a RAR file for password protection in three ways of growing cost: a flag in the first
 * bytes read into memory, a listing from an external unrar tool, and a full extraction whose
 * outputs are inspected in turn. The constructor buffers the start of the file for IsRar and
 * IsPassworded. IsRar must succeed before IsPassworded is called, because IsPassworded indexes the
 * buffer directly. Both tool-based methods look for UnRAR.exe and then unrar in the working
 * directory, and throw when neither exists.
 */
using System;
using System.IO;

namespace ReleaseValidator.classes
{
    public class RarValidator
    {
        private FileInfo rarPath;
        /// <summary>
        /// Holds the buffered start of the file; rarPath is kept for the external tool.
        /// </summary>
        private Byte[] rarBytes;

        public RarValidator(FileInfo path)
        {
            int rarBytesToRead = (10 * 1024);
            
            this.rarPath = path;
            MemoryStream rarBytes = new MemoryStream();
            using (var reader = new BinaryReader(new FileStream(rarPath.FullName, FileMode.Open, FileAccess.Read)))
            {
                byte[] buffer = new byte[1024];
                int byteCount = 0;
                int read = reader.Read(buffer, 0, buffer.Length);
                // Reads 1 KB blocks while the running total is at most 10,240 bytes, so a long
                // file yields 11 blocks, or 11,264 bytes, before the loop stops.
                while (read > 0 && byteCount <= rarBytesToRead)
                {
                    byteCount += read;
                    rarBytes.Write(buffer, 0, read);
                    read = reader.Read(buffer, 0, buffer.Length);
                }
            }

            rarBytes.Position = 0;
            this.rarBytes = rarBytes.ToArray();
        }

        public bool IsRar()
        {
            // Requiring at least 14 bytes also keeps IsPassworded's read of offset 10 in range.
            if (rarBytes.Length < 14)
            {
                return false;
            }

            Byte[] rarId = new Byte[7];
            for (int i = 0; i < rarId.Length; i++)
            {
                rarId[i] = rarBytes[i];
            }

            // BitConverter.ToString gives upper-case hyphenated hex, so the first seven bytes are
            // compared as text against the fixed signature.
            String hexString = BitConverter.ToString(rarId);
            if (hexString.Equals("52-61-72-21-1A-07-00", StringComparison.InvariantCulture)) {
                return true;
            }
            return false;
        }

        public bool IsPassworded()
        {
                // Only bit 0x80 of the byte at offset 10 decides the result; the code reports it
                // as the password header flag.
                Byte mainArchiveHeaderFlags = rarBytes[10];
                if ((mainArchiveHeaderFlags & 0x80) == 0x00)
                {
                    return false;
                }
                else
                {
                    Console.WriteLine("Password header flag found in RAR");
                    return true;
                }

        }
        /// <summary>
        /// Extracts the archive into a temporary directory with the external tool. Each extracted
        /// file that is itself a RAR is then checked for the header flag or a passworded entry.
        /// Nested archives are examined one level deep, since the inner check does not extract
        /// again.
        /// </summary>
        public bool DeepPasswordCheck()
        {
            int useShell = 0;
            FileInfo unrarTool = new FileInfo("UnRAR.exe");
            if (!unrarTool.Exists)
            {
                unrarTool = new FileInfo("unrar");
                useShell = 1;
                if (!unrarTool.Exists)
                {
                    throw new Exception("UnRar tool not available");
                }
            }

            Random rand = new Random();
            int random = rand.Next(0, 1000000);
            String randomDir = random.ToString("0000000");

            DirectoryInfo tempDir = new DirectoryInfo(randomDir);
            if (!tempDir.Exists) { 
                tempDir.Create();
            }

            // Arguments are added to ArgumentList one by one, so paths with spaces need no quoting
            // here, unlike the single Arguments string in PasswordedFileFound.
            String[] unrarCmdLine = { "e", "-ai", "-ep", "-c", "-id", "-r", "-kb", "-p-", "-y", "-inul", this.rarPath.FullName, tempDir.FullName };
            if (useShell == 1)
            {
                FileInfo unrarExec = new FileInfo("unrar.sh");
                if (unrarExec.Exists) {
                    Console.WriteLine("Using unrar wrapper unrar.sh");
                    // The wrapper receives just the unrar path, the archive and the target
                    // directory; the switches above are not passed.
                    unrarCmdLine = new String[] { unrarTool.FullName, this.rarPath.FullName, tempDir.FullName };
                    unrarTool = unrarExec;
                }
            }

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.CreateNoWindow = false;
            psi.UseShellExecute = false;
            psi.FileName = unrarTool.FullName;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            foreach (String arg in unrarCmdLine)
            {
                psi.ArgumentList.Add(arg);
            }

            Console.WriteLine("Starting external unrar tool");
            System.Diagnostics.Process unrarProcess = System.Diagnostics.Process.Start(psi);
            unrarProcess.WaitForExit();

            Console.WriteLine("External unrar tool finished");

            // Only files directly inside the temporary directory are inspected.
            FileInfo[] filesInTempDir = tempDir.GetFiles();
            bool foundPassword = false;
            for (int i = 0; i < filesInTempDir.Length; i++)
            {
                FileInfo extractedFile = filesInTempDir[i];
                Console.WriteLine("Extracted File : " + extractedFile.Name + " (" + extractedFile.Exists + ")");

                if (extractedFile.Exists) {
                    RarValidator testRar = new RarValidator(extractedFile);
                    if (testRar.IsRar()) {
                        if (testRar.IsPassworded()) {
                            Console.WriteLine("Deep password check found password on file : " + filesInTempDir[i].Name + " " + filesInTempDir[i].Length.ToString("N0"));
                            foundPassword = true;
                            break;
                        }

                        if (testRar.PasswordedFileFound()) {
                            Console.WriteLine("Deep password check found password on file : " + filesInTempDir[i].Name + " " + filesInTempDir[i].Length.ToString("N0"));
                            foundPassword = true;
                            break;
                        }
                    }
                }
            }
            // A failed delete is logged and does not change the result.
            try
            {
                tempDir.Delete(true);
            }catch(Exception)
            {
                Console.WriteLine("Failed to delete temp dir!");
            }
            
            return foundPassword;
        }

        /// <summary>
        /// Lists the archive with the external tool and returns true when any output line starts
        /// with '*', which the code treats as a passworded entry.
        /// </summary>
        public bool PasswordedFileFound()
        {
            FileInfo unrarTool = new FileInfo("UnRAR.exe");
            if (!unrarTool.Exists)
            {
                unrarTool = new FileInfo("unrar");
                if (!unrarTool.Exists)
                {
                    throw new Exception("UnRar tool not available");
                }
            }

            // The path is wrapped in quotes, with embedded quotes backslash-escaped, because this
            // method passes one argument string.
            String unrarCmdLine = "lt -ep -c- -id -r -kb -p- \"" + this.rarPath.FullName.Replace("\"", "\\\"") + "\"";

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.CreateNoWindow = false;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.FileName = unrarTool.FullName;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            psi.Arguments = unrarCmdLine;

            Console.WriteLine("Starting external unrar tool");
            System.Diagnostics.Process unrarProcess = System.Diagnostics.Process.Start(psi);
            // Standard output is read to the end before WaitForExit, so the tool cannot stall on a
            // full output pipe while this process waits for it to exit.
            String unrarOut = unrarProcess.StandardOutput.ReadToEnd();
            unrarProcess.WaitForExit();

            Console.WriteLine("External unrar tool finished");

            StringReader sr = new StringReader(unrarOut);
            String unrarLine = sr.ReadLine();
            while (unrarLine != null)
            {
                if (unrarLine.StartsWith("*"))
                {
                    Console.WriteLine("Passworded file found in RAR");
                    return true;
                }

                unrarLine = sr.ReadLine();
            }
            return false;
        }
    }
}
