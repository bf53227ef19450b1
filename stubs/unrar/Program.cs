// Stand-in for RARLAB's UnRAR, which is not served here. It takes only the two command lines that
// RarValidator builds, and hands the work on to SharpCompress:
//   lt -ep -c- -id -r -kb -p- "ARCHIVE"                  one line an entry, its name, '*' first when encrypted
//   e -ai -ep -c -id -r -kb -p- -y -inul "ARCHIVE" "DIR"  writes each entry that is not encrypted into DIR
using System;
using System.Collections.Generic;
using System.IO;
using SharpCompress.Readers;

namespace unrar
{
    class Program
    {
        static void Main(string[] args)
        {
            List<String> paths = new List<String>();
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                {
                    paths.Add(args[i]);
                }
            }

            // Failures still end with exit code 0 here, unlike UnRAR, which exits with a non-zero
            // code when an archive cannot be read.
            try
            {
                using (IReader reader = ReaderFactory.Open(paths[0]))
                {
                    while (reader.MoveToNextEntry())
                    {
                        if (args[0] == "lt")
                        {
                            Console.WriteLine((reader.Entry.IsEncrypted ? "*" : "") + reader.Entry.Key);
                        }
                        else if (!reader.Entry.IsEncrypted && !reader.Entry.IsDirectory)
                        {
                            String outputPath = Path.Combine(paths[1], Path.GetFileName(reader.Entry.Key));
                            using (FileStream output = File.Create(outputPath))
                            {
                                reader.WriteEntryTo(output);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                //A first segment ends inside an entry: what was written of it stays (-kb)
                if (Array.IndexOf(args, "-inul") == -1)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        }
    }
}
