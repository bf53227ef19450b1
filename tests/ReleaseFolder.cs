using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ReleaseValidator.Tests
{
    // A working folder with input, valid and notvalid folders, in which the built program runs
    public class ReleaseFolder
    {
        public const String Server = "NntpServer=localhost\nNntpUser=test\nNntpPassword=test\n";

        //The quote in its name must reach unrar as part of a path
        public String FullName { get; } = Directory.CreateTempSubdirectory("release\"validator").FullName;

        public ReleaseFolder()
        {
            Directory.CreateDirectory(Path.Combine(FullName, "input"));
            Directory.CreateDirectory(Path.Combine(FullName, "valid"));
            Directory.CreateDirectory(Path.Combine(FullName, "notvalid"));
        }

        public bool Has(String folder, String nzbName)
        {
            return File.Exists(Path.Combine(FullName, folder, nzbName));
        }

        // An NZB of fileCount files named title.partNN.rar, each of one segment of segmentBytes
        public void WriteNzb(String nzbName, String title, int fileCount, long segmentBytes, String messageId = "none@test")
        {
            StringBuilder nzb = new StringBuilder("<nzb><head><meta type=\"title\">" + title + "</meta></head>");
            for (int i = 1; i <= fileCount; i++)
            {
                nzb.Append("<file x-file-name=\"" + title + ".part" + i.ToString("00") + ".rar\"><groups><group>alt.binaries.test</group></groups>");
                // Every segment names the same Message-ID; the default one is never posted.
                nzb.Append("<segments><segment bytes=\"" + segmentBytes + "\">" + messageId + "</segment></segments></file>");
            }
            nzb.Append("</nzb>");
            // The gzip stream is disposed first, so its trailer is written before the file closes.
            using (Stream file = File.Create(Path.Combine(FullName, "input", nzbName)))
            using (GZipStream gzip = new GZipStream(file, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(nzb.ToString());
                gzip.Write(bytes, 0, bytes.Length);
            }
        }

        // Writes InputPath, OutputPathValid and the given settings to the config file, runs the program, returns what it printed
        public String Run(String settings, String configName = "test.conf")
        {
            // The config is always written as test.conf; another configName names a file that does
            // not exist.
            File.WriteAllText(Path.Combine(FullName, "test.conf"), "InputPath=input\nOutputPathValid=valid\n" + settings);
            // The built program sits beside the test assembly; its config's relative paths resolve
            // from FullName, the working folder.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ReleaseValidator"), configName);
            psi.WorkingDirectory = FullName;
            psi.RedirectStandardOutput = true;
            using (Process program = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the
                // program; standard error is not captured.
                String output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }
    }
}
