/*
 * Loads validator settings from a key=value text file and throws when a required value or
 * directory is missing. The constructor reads the file through LoadConfigFile, then checks that
 * InputPath, OutputPathValid and the three NNTP settings were set; directories are checked for
 * existence while parsing. RunTest lines accumulate in TestListNames in file order, which is the
 * order Program runs the tests.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ReleaseValidator.classes
{
    public class Options
    {
        public String NntpServer { get; set; }

        public String NntpUser { get; set; }

        public String NntpPassword { get; set; }

        public DirectoryInfo InputPath { get; set; }

        public DirectoryInfo OutputPathValid { get; set; }

        public DirectoryInfo OutputPathNotValid { get; set; }

        public List<String> TestListNames {get;set;}

        public bool DryRun { get; set; }

        /// <summary>
        /// Every failure is reported as a plain Exception, whose message Main prints before
        /// exiting.
        /// </summary>
        public Options(String confFileName)
        {
            TestListNames = new List<String>();

            FileInfo confFile = new FileInfo(confFileName);
            if (!confFile.Exists)
            {
                throw new Exception("Validator config file not found : " + confFileName);
            }

            LoadConfigFile(confFile);

            // OutputPathNotValid and DryRun are optional. Without OutputPathNotValid, invalid
            // files are deleted, and DryRun stays false unless set.
            if (InputPath == null)
            {
                throw new Exception("InputPath not specified in config file");
            }

            if (OutputPathValid == null)
            {
                throw new Exception("OutputPath not specified in config file");
            }

            if (String.IsNullOrEmpty(NntpServer))
            {
                throw new Exception("NntpServer not specified in config file");
            }

            if (String.IsNullOrEmpty(NntpUser))
            {
                throw new Exception("NntpUser not specified in config file");
            }

            if (String.IsNullOrEmpty(NntpPassword))
            {
                throw new Exception("NntpPassword not specified in config file");
            }
        }

        /// <summary>
        /// Reads the file line by line. A later line overwrites an earlier value for the same key,
        /// except RunTest, which appends. Unrecognised keys, empty values and lines without '=' are
        /// ignored.
        /// </summary>
        private void LoadConfigFile(FileInfo configFile)
        {
            using (StreamReader sr = new StreamReader(configFile.FullName))
            {
                String line = sr.ReadLine();

                while (line != null)
                {
                    // Blank lines and lines whose first character is '#' are skipped. The check
                    // happens before trimming, so an indented '#' line is parsed like any other.
                    if (line.Length > 0 && !line.StartsWith("#"))
                    {
                        //Trim surrounding whitespace
                        line = line.Trim();
                        //Split into key/value
                        int eqIndex = line.IndexOf('=');
                        // The line splits at the first '=', so values may contain '=';
                        // "RunTest=BlackListedSubject:a=b" gives key RunTest and value
                        // "BlackListedSubject:a=b". Keys compare case-insensitively but are not
                        // trimmed, so "InputPath =x" is not recognised.
                        if (eqIndex != -1)
                        {
                            String configName = line.Substring(0, eqIndex);
                            String configValue = line.Substring(eqIndex + 1, line.Length - eqIndex - 1);

                            if (configName.Equals("NntpUser", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                NntpUser = configValue.Trim();
                            }
                            else if (configName.Equals("NntpPassword", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                NntpPassword = configValue.Trim();
                            }
                            else if (configName.Equals("NntpServer", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                NntpServer = configValue.Trim();
                            }
                            else if (configName.Equals("InputPath", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                InputPath = new DirectoryInfo(configValue.Trim());
                                if (!InputPath.Exists)
                                {
                                    throw new Exception("InputPath does not exist : " + configValue.Trim());
                                }
                            }
                            else if (configName.Equals("OutputPathValid", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                OutputPathValid = new DirectoryInfo(configValue.Trim());
                                if (!OutputPathValid.Exists)
                                {
                                    throw new Exception("OutputPathValid does not exist : " + configValue.Trim());
                                }
                            }
                            else if (configName.Equals("OutputPathNotValid", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                // The literal value null, in any case, leaves OutputPathNotValid
                                // unset, the same as omitting the key.
                                if (!configValue.Trim().Equals("null", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    OutputPathNotValid = new DirectoryInfo(configValue.Trim());
                                    if (!OutputPathNotValid.Exists)
                                    {
                                        throw new Exception("OutputPathNotValid does not exist : " + configValue.Trim());
                                    }
                                }
                            }
                            else if (configName.Equals("DryRun", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                // Boolean.Parse accepts true or false in any case; other text
                                // throws out of the constructor.
                                this.DryRun = Boolean.Parse(configValue.Trim());
                            }
                            else if (configName.Equals("RunTest", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(configValue))
                            {
                                // Test strings are kept as written after trimming, and they also
                                // become the keys of Program's rejection counts.
                                TestListNames.Add(configValue.Trim());
                            }
                        }
                    }

                    //Next line
                    line = sr.ReadLine();
                }
            }
        }
    }
}
