/*
 * Scans the configured input directory for gzip-compressed NZB files, decompresses each one into
 * an XML document and runs the configured tests against it. Depending on the outcome and the
 * DryRun setting, it then moves, deletes or leaves the file. Main loads Options into the shared
 * static configOptions before touching any file, and the test methods read the test list and NNTP
 * settings from it. VerifyNzb walks the tests in order, stops at the first one that rejects the
 * release and increments that test's counter in the shared verifyStats dictionary, which Main
 * prints after the loop. The RarPassword test downloads the first article of selected RAR files
 * over NNTP and hands the bytes to RarIsPassworded, which writes them to a temporary directory for
 * RarValidator to inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using ReleaseValidator.classes;

namespace ReleaseValidator
{
    class Program
    {
        /// <summary>
        /// Assigned in Main before the file loop; VerifyNzb and CheckReleaseForPassword read the
        /// test list and NNTP credentials from it, so they must not run while it is still null.
        /// </summary>
        public static Options configOptions = null;

        /// <summary>
        /// Counts rejected files per test, keyed by the full configured test string such as
        /// "MinFiles:3", so the same test with different arguments gets separate counters. A test
        /// that passes adds no entry.
        /// </summary>
        public static Dictionary<String, int> verifyStats = null;

        /// <summary>
        /// Takes an optional config file path as its first argument. A config that fails to load
        /// prints the exception message and ends the run before any file is touched.
        /// </summary>
        static void Main(string[] args)
        {
            verifyStats = new Dictionary<string, int>();

            // The default is a relative name, so it resolves against the current working
            // directory.
            String configFileName = "ReleaseValidator.conf";
            if (args.Length > 0)
            {
                configFileName = args[0];
            }
            try
            {
                configOptions = new Options(configFileName);
            }catch(Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }

            // Only the top level of the input directory is searched, and only names ending in
            // .nzb.gz are picked up.
            FileInfo[] nzbFiles = configOptions.InputPath.GetFiles("*.nzb.gz");
            for (int i=0; i < nzbFiles.Length; i++)
            {
                Console.WriteLine("Verifying : " + nzbFiles[i].Name);

                String validFilePath = Path.Combine(configOptions.OutputPathValid.FullName, nzbFiles[i].Name);
                // Output files keep the input name, so abc.nzb.gz goes to abc.nzb.gz inside
                // OutputPathValid or OutputPathNotValid. When no invalid directory is configured,
                // this path stays null.
                String notValidFilePath = configOptions.OutputPathNotValid != null ? Path.Combine(configOptions.OutputPathNotValid.FullName, nzbFiles[i].Name) : null;
                FileInfo validFile = new FileInfo(validFilePath);
                FileInfo notValidFile = notValidFilePath != null ? new FileInfo(notValidFilePath) : null;
                // A name that already exists in either output directory is not verified. Outside a
                // dry run the input copy is deleted and the output copy is kept.
                if (validFile.Exists || (notValidFile != null && notValidFile.Exists))
                {
                    if (!configOptions.DryRun)
                    {
                        Console.WriteLine("Already exists in output so just deleting");
                        nzbFiles[i].Delete();
                    }
                    else
                    {
                        Console.WriteLine("Already exists in output so just deleting (DRYRUN)");
                    }
                }
                else
                {
                    try
                    {
                        string nzbText = "";
                        // The whole gzip stream is decompressed into memory and read back as text.
                        // Position is reset to 0 so the reader starts at the beginning of the
                        // copied data rather than at its end.
                        using (Stream memStream = new MemoryStream()) {
                            using (Stream gzipStream = File.OpenRead(nzbFiles[i].FullName))
                            {
                                using (Stream compressor = new GZipStream(gzipStream, CompressionMode.Decompress))
                                {
                                    compressor.CopyTo(memStream);
                                    memStream.Flush();
                                    memStream.Position = 0;

                                    using (var reader = new StreamReader(memStream))
                                    {
                                        nzbText = reader.ReadToEnd();
                                    }
                                }
                            }
                        }

                        // Malformed XML throws here and reaches the catch below, which logs the
                        // error and leaves the file in the input directory.
                        XmlDocument doc  = new XmlDocument();
                        doc.LoadXml(nzbText);
                        bool nzbIsValid = VerifyNzb(doc);
                        if (nzbIsValid)
                        {
                            if (!configOptions.DryRun)
                            {
                                Console.WriteLine("VALID : Moving to valid output directory");
                                nzbFiles[i].MoveTo(validFilePath);
                            }
                            else
                            {
                                Console.WriteLine("VALID : Moving to valid output directory (DRYRUN)");
                            }
                        }
                        else
                        {
                            // An invalid file is deleted outright when OutputPathNotValid was
                            // omitted or set to the word null. Otherwise it is moved there under
                            // the same name.
                            if (configOptions.OutputPathNotValid == null)
                            {
                                if (!configOptions.DryRun)
                                {
                                    Console.WriteLine("NOT VALID : Deleting");
                                    nzbFiles[i].Delete();
                                }
                                else
                                {
                                    Console.WriteLine("NOT VALID : Deleting (DRYRUN)");
                                }
                            }
                            else
                            {
                                if (!configOptions.DryRun)
                                {
                                    Console.WriteLine("NOT VALID : Moving to invalid directory");
                                    nzbFiles[i].MoveTo(notValidFilePath);
                                }
                                else
                                {
                                    Console.WriteLine("NOT VALID : Moving to invalid directory (DRYRUN)");

                                }
                            }
                        }
                        
                    }catch(Exception e)
                    {
                        // A failure while reading, parsing or testing this file, including NNTP
                        // errors rethrown by the RarPassword test, is logged here. The loop then
                        // continues with the next file, and this one stays where it is.
                        Console.WriteLine("Error Verifying Release");
                        Console.WriteLine(e.ToString());
                    }
                }
                Console.WriteLine();
            }

            //Output stats
            List<String> keyList = verifyStats.Keys.ToList<String>();
            // Prints one tab-separated line per test that rejected at least one file, for example
            // "MinSize:50M" followed by a tab and 4. Tests that never rejected anything do not
            // appear.
            for(int i=0; i < keyList.Count; i++) {
                Console.WriteLine(keyList[i] + "\t" + verifyStats[keyList[i]]);
            }
        }

        /// <summary>
        /// Runs the tests in config-file order and returns false at the first one that rejects the
        /// release, so later tests, including the network-bound RarPassword, are skipped for that
        /// file. Each Check method returns true when the release fails its test. Returns true when
        /// no test rejects the release, which includes an empty test list.
        /// </summary>
        private static bool VerifyNzb(XmlDocument doc)
        {
            PrintSubject(doc);

            for (int t = 0; t < configOptions.TestListNames.Count; t++)
            {
                String testName = configOptions.TestListNames[t];
                Console.WriteLine("Running Test : " + testName);

                // Test names are matched by case-insensitive prefix, with the argument after a
                // colon; "MinFiles:3" sets minFiles to 3.
                if(testName.StartsWith("MinFiles", StringComparison.InvariantCultureIgnoreCase))
                {
                    String[] parts = testName.Split(':');
                    if(parts.Length != 2)
                    {
                        Console.WriteLine("Min Files not specified");
                    }
                    // A missing or non-numeric argument throws here, and the exception reaches
                    // Main's catch for this file.
                    int minFiles = int.Parse(parts[1]);

                    bool result = CheckMinFileCount(doc, minFiles);
                    if(result)
                    {
                        Console.WriteLine("Release contains < " + minFiles + " files");

                        // Each test branch repeats this counting step: the first rejection adds
                        // the key with 1, and later ones increment it.
                        if(verifyStats.ContainsKey(testName)) {
                            verifyStats[testName] = verifyStats[testName] + 1;
                        }else
                        {
                            verifyStats.Add(testName, 1);
                        }
                        return false;
                    }
                    
                }else if(testName.StartsWith("BlackListedSubject", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Splitting into at most two parts keeps any colons inside the regex, so
                    // "BlackListedSubject:foo:bar" yields the pattern "foo:bar".
                    String[] parts = testName.Split(':', 2);
                    if (parts.Length != 2)
                    {
                        Console.WriteLine("RegEx part of Test NameBlackList not found");
                    }
                    String blackListRegEx = parts[1];

                    bool result = CheckNzbBlackListMatch(doc, blackListRegEx);
                    if(result)
                    {
                        Console.WriteLine("Release matches blacklist");

                        if (verifyStats.ContainsKey(testName))
                        {
                            verifyStats[testName] = verifyStats[testName] + 1;
                        }
                        else
                        {
                            verifyStats.Add(testName, 1);
                        }

                        return false;
                    }

                }else if(testName.StartsWith("MinSize", StringComparison.InvariantCultureIgnoreCase))
                {
                    String[] parts = testName.Split(':');
                    if (parts.Length != 2)
                    {
                        Console.WriteLine("Min Size not specified");
                    }
                    // Size suffixes are expanded as text after upper-casing, using decimal
                    // multipliers: "50m" becomes "50000000" (50,000,000 bytes) and "2K" becomes
                    // "2000". Other suffixes or fractions such as "1.5M" make long.Parse throw.
                    String tempSize = parts[1].ToUpper();

                    tempSize = tempSize.Replace("M", "000000");
                    tempSize = tempSize.Replace("K", "000");

                    long minSize = long.Parse(tempSize);

                    bool result = CheckReleaseMinSize(doc, minSize);
                    if(result)
                    {
                        Console.WriteLine("Release is to small < " + minSize.ToString("N0"));

                        if (verifyStats.ContainsKey(testName))
                        {
                            verifyStats[testName] = verifyStats[testName] + 1;
                        }
                        else
                        {
                            verifyStats.Add(testName, 1);
                        }

                        return false;
                    }
                }else if(testName.StartsWith("RarPassword", StringComparison.InvariantCultureIgnoreCase))
                {
                    // RarPassword takes no argument and contacts the NNTP server configured in
                    // Options.
                    bool result = CheckReleaseForPassword(doc);
                    if(result)
                    {
                        Console.WriteLine("Release has passworded RAR files");
                        if (verifyStats.ContainsKey(testName))
                        {
                            verifyStats[testName] = verifyStats[testName] + 1;
                        }
                        else
                        {
                            verifyStats.Add(testName, 1);
                        }

                        return false;
                    }
                } else
                {
                    // An unrecognised test name is reported but does not reject the release.
                    Console.WriteLine("Test Not Found");
                }
            }

            return true;
        }

        /// <summary>
        /// Prints the text of every head meta element whose type attribute is exactly "title",
        /// compared case-sensitively, and prints nothing when there is none.
        /// </summary>
        private static void PrintSubject(XmlDocument doc)
        {
            XmlNodeList mNodes = doc.SelectNodes("//nzb/head/meta");
            foreach (XmlNode meta in mNodes)
            {
                if (meta.Attributes["type"] != null && meta.Attributes["type"].Value == "title") {
                    Console.WriteLine("Release Name : " + meta.InnerText);
                }
            }
        }

        /// <summary>
        /// Returns true when the release is too small. The total is the sum of the bytes attributes
        /// of all segments of all files, and a segment without a bytes attribute adds 0. For
        /// example, two files of three 700,000-byte segments total 4,200,000, which fails
        /// MinSize:5M.
        /// </summary>
        private static bool CheckReleaseMinSize(XmlDocument doc, long minSize)
        {
            XmlNodeList fileNodes = doc.DocumentElement.SelectNodes("//nzb/file");
            long totalReleaseSize = 0;
            foreach (XmlNode fileNode in fileNodes)
            {
                XmlNodeList segmentNodes = fileNode.SelectNodes("segments/segment");
                long fileSize = 0;
                foreach (XmlNode segmentNode in segmentNodes)
                {
                    if (segmentNode.Attributes["bytes"] != null)
                    {
                        fileSize += long.Parse(segmentNode.Attributes["bytes"].Value);
                    }
                }
                totalReleaseSize += fileSize;
            }
            if (totalReleaseSize < minSize)
            {
                Console.WriteLine("Release to small : " + totalReleaseSize.ToString("N0"));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the release title matches the pattern anywhere, ignoring case. When
        /// several title meta elements exist the last one wins, and a release with no title is
        /// never blacklisted.
        /// </summary>
        private static bool CheckNzbBlackListMatch(XmlDocument doc, String blackListPattern)
        {
            XmlNodeList mNodes = doc.SelectNodes("//nzb/head/meta");
            string releaseName = null;
            foreach (XmlNode meta in mNodes)
            {
                if (meta.Attributes["type"] != null && meta.Attributes["type"].Value == "title")
                {
                    releaseName = meta.InnerText;
                }
            }
            if (releaseName == null)
            {
                return false;
            }

            // The regex is built from config text on every call, so an invalid pattern throws for
            // each file that reaches this test.
            Regex r = new Regex(blackListPattern, RegexOptions.IgnoreCase);

            MatchCollection m = r.Matches(releaseName);
            if (m.Count != 0)
            {
                Console.WriteLine("Release subject matches blacklist regex : " + blackListPattern);
                return true;
            }

            return false;

        }

        /// <summary>
        /// Returns true when the NZB lists fewer file elements than minFiles; with minFiles 3 and
        /// two files it returns true, and the release is rejected.
        /// </summary>
        private static bool CheckMinFileCount(XmlDocument doc, int minFiles)
        {
            XmlNodeList fileNodes = doc.DocumentElement.SelectNodes("//nzb/file");
            if(fileNodes.Count < minFiles)
            {
                Console.WriteLine("Release file count to low : " + fileNodes.Count);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the release should be rejected: either a selected RAR file's first
        /// article is gone from the server (reply 430), or the downloaded data shows a password.
        /// GetData opens and closes a connection for each file downloaded.
        /// </summary>
        static bool CheckReleaseForPassword(XmlDocument doc)
        {
            NntpGet newsClient = new NntpGet();
            newsClient.Server = configOptions.NntpServer;
            newsClient.Username = configOptions.NntpUser;
            newsClient.Password = configOptions.NntpPassword;

            int rarFilesChecked = 0;
            int totalBytesDownloaded = 0;

            XmlNodeList fileNodes = doc.DocumentElement.SelectNodes("//nzb/file");
            foreach (XmlNode fileNode in fileNodes)
            {
                // A file without an x-file-name attribute gets an empty name, which never matches
                // the RAR pattern, so the file is skipped.
                String subjectFileName = "";
                if(fileNode.Attributes["x-file-name"] != null)
                {
                    subjectFileName = fileNode.Attributes["x-file-name"].Value;
                }

                XmlNodeList groupNodes = fileNode.SelectNodes("groups/group");
                // The article is fetched from the first group listed for the file.
                XmlNode groupNode = groupNodes[0];
                String groupName = groupNode.InnerText;

                // Selects files by name. "set.part01.rar" and "my-set.rar" match, while
                // "set.part02.rar" does not. The stem must follow a non-word character, so a bare
                // "set.rar" with nothing before it also does not match; names ending in .001 are
                // selected the same way.
                String pattern = @".*\W(?:part0*1|(?!part\d+)[^.]+)\.(rar|001)$";
                Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection m = r.Matches(subjectFileName);
                if (m.Count != 0)
                {
                    rarFilesChecked++;
                    
                    Console.WriteLine("Found RAR file : " + subjectFileName);

                    XmlNodeList segmentNodes = fileNode.SelectNodes("segments/segment");
                    // Only the first segment is downloaded, since RarValidator buffers just the
                    // start of the file. Its inner text is the message ID without angle brackets,
                    // which GetArticleBodyData adds.
                    XmlNode segmentNode = segmentNodes[0];
                    String messageID = segmentNode.InnerText;

                    Console.WriteLine("Found first Seg MessageID : " + messageID);

                    //Download Message from NNTP
                    string[] messageIDs = { messageID };
                    byte[] rarSectionBytes = null;
                    try
                    {
                        rarSectionBytes = newsClient.GetData(messageIDs, groupName);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("NNTP Error LastResponce : " + newsClient.LastResponce);
                        // A 430 reply is treated as the article being missing and rejects the
                        // release at once. Any other failure is rethrown and ends this file's
                        // verification in Main's catch.
                        if (newsClient.LastResponce.StartsWith("430", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Console.WriteLine("This article has been removed, means the release is not valid!");
                            return true;
                        }
                        else
                        {
                            throw e;
                        }
                    }

                    Console.WriteLine("Seg Data Len : " + rarSectionBytes.Length.ToString("N0"));

                    totalBytesDownloaded += rarSectionBytes.Length;

                    //Check if RAR has password
                    bool hasPassword = RarIsPassworded(rarSectionBytes);
                    // Stops at the first passworded RAR file, so later RAR files of the release
                    // are not downloaded.
                    if (hasPassword)
                    {
                        Console.WriteLine("RAR file has password : " + subjectFileName);
                        return true;
                    }
                }
            }
            // Reached when no selected RAR file was missing or passworded, including releases with
            // no matching file names; such releases pass the test.
            Console.WriteLine("RAR files checked (" + rarFilesChecked + ") Total Data (" + totalBytesDownloaded.ToString("N0") + ")");
            return false;
        }

        /// <summary>
        /// Writes the downloaded bytes to rar_segment.rar in a temporary directory, then escalates
        /// through RarValidator's checks, each run only if the previous one found nothing: the
        /// header flag, then the external tool's listing, then extraction. Data that is not
        /// recognised as RAR returns false without further checks.
        /// </summary>
        static bool RarIsPassworded(byte[] rarSectionBytes)
        {
            Random rand = new Random(rarSectionBytes.GetHashCode());
            int random = rand.Next(0, 1000000);
            // The directory is named with seven digits relative to the working directory, so 42
            // becomes "0000042". An existing directory of that name is reused and later deleted
            // recursively with its contents.
            String randomDir = random.ToString("0000000");

            DirectoryInfo tempDir = new DirectoryInfo(randomDir);
            if (!tempDir.Exists)
            {
                tempDir.Create();
            }

            String tempPath = Path.Combine(tempDir.FullName, "rar_segment.rar");
            //Write bytes to rar file
            using (FileStream fs = new FileStream(tempPath, FileMode.Create))
            {
                using (BinaryWriter w = new BinaryWriter(fs))
                {
                    w.Write(rarSectionBytes);
                }
            }
            //Check if RAR is passworded
            FileInfo tempRarFile = new FileInfo(tempPath);
            RarValidator rar = new RarValidator(tempRarFile);
            bool hasPassword = false;
            // IsRar must come first, because IsPassworded reads byte 10 directly and relies on
            // IsRar having confirmed that at least 14 bytes are present.
            if (rar.IsRar())
            {
                if (rar.IsPassworded()) {
                    hasPassword = true;
                }
                else
                {
                    if (rar.PasswordedFileFound())
                    {
                        hasPassword = true;
                    }
                    else
                    {
                        if (rar.DeepPasswordCheck())
                        {
                            hasPassword = true;
                        }
                    }
                }
            }

            //Delete temp dir and files
            tempDir.Delete(true);

            return hasPassword;
        }
    }
}
