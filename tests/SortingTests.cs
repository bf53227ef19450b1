/*
 * Runs the built program over generated NZBs to check how rules sort them, what it prints for each
 * rule, and how null output, DryRun, existing copies and bad settings change that.
 */
using System;
using System.IO;
using Xunit;

namespace ReleaseValidator.Tests
{
    public class SortingTests
    {
        [Fact]
        public void RulesSortNzbsAndCountFailures()
        {
            ReleaseFolder folder = new ReleaseFolder();
            folder.WriteNzb("good.nzb.gz", "Good.Release", 3, 2000);
            folder.WriteNzb("few.nzb.gz", "Few.Files", 1, 9000);
            folder.WriteNzb("sample.nzb.gz", "Some.SAMPLE.Release", 3, 2000);
            folder.WriteNzb("small.nzb.gz", "Small.Release", 3, 1000);
            // This file is not gzip and cannot be read, so it stays in input and the run prints
            // Error Verifying Release.
            File.WriteAllText(Path.Combine(folder.FullName, "input", "corrupt.nzb.gz"), "not gzip");

            // Good passes every rule and few has one file. Sample's title holds SAMPLE, and
            // small's three 1000-byte segments total 3000, under 5K whether K is 1000 or 1024,
            // while good's 6000 is over.
            String output = folder.Run(ReleaseFolder.Server + "OutputPathNotValid=notvalid\nRunTest=MinFiles:2\n"
                + "RunTest=BlackListedSubject:(?:sample)\nRunTest=MinSize:5K\nRunTest=NoSuchRule\n");

            Assert.True(folder.Has("valid", "good.nzb.gz"));
            Assert.True(folder.Has("notvalid", "few.nzb.gz"));
            Assert.True(folder.Has("notvalid", "sample.nzb.gz"));
            Assert.True(folder.Has("notvalid", "small.nzb.gz"));
            // Every NZB except the unreadable one has left input.
            Assert.Equal(new[] { Path.Combine(folder.FullName, "input", "corrupt.nzb.gz") }, Directory.GetFiles(Path.Combine(folder.FullName, "input")));
            Assert.Contains("MinFiles:2\t1", output);
            // Each rule's count is 1, since each failing NZB breaks only one rule; the uppercase
            // SAMPLE is expected to match the lowercase pattern.
            Assert.Contains("BlackListedSubject:(?:sample)\t1", output);
            Assert.Contains("Error Verifying Release", output);
            Assert.Contains("MinSize:5K\t1", output);
            // The unknown NoSuchRule is reported without stopping the run.
            Assert.Contains("Test Not Found", output);
        }

        [Fact]
        public void NullDeletesDryRunKeepsAndExistingIsDeleted()
        {
            ReleaseFolder deleting = new ReleaseFolder();
            deleting.WriteNzb("few.nzb.gz", "Few.Files", 1, 1000);
            // OutputPathNotValid=null deletes a failing NZB instead of moving it.
            deleting.Run(ReleaseFolder.Server + "OutputPathNotValid=null\nRunTest=MinFiles:2\n");
            Assert.False(deleting.Has("input", "few.nzb.gz"));
            Assert.False(deleting.Has("notvalid", "few.nzb.gz"));

            ReleaseFolder dryRun = new ReleaseFolder();
            dryRun.WriteNzb("good.nzb.gz", "Good.Release", 3, 1000);
            dryRun.WriteNzb("few.nzb.gz", "Few.Files", 1, 1000);
            dryRun.WriteNzb("old.nzb.gz", "Old.Release", 3, 1000);
            File.WriteAllText(Path.Combine(dryRun.FullName, "valid", "old.nzb.gz"), "");
            // DryRun leaves every NZB in input, even one whose copy already sits in valid.
            dryRun.Run(ReleaseFolder.Server + "OutputPathNotValid=notvalid\nDryRun=true\nRunTest=MinFiles:2\n");
            Assert.True(dryRun.Has("input", "good.nzb.gz"));
            Assert.True(dryRun.Has("input", "few.nzb.gz"));
            Assert.True(dryRun.Has("input", "old.nzb.gz"));

            ReleaseFolder existing = new ReleaseFolder();
            existing.WriteNzb("good.nzb.gz", "Good.Release", 3, 1000);
            // A copy already in notvalid is enough: the passing NZB is deleted from input and not
            // written to valid.
            File.WriteAllText(Path.Combine(existing.FullName, "notvalid", "good.nzb.gz"), "");
            String output = existing.Run(ReleaseFolder.Server + "OutputPathNotValid=notvalid\nRunTest=MinFiles:2\n");
            Assert.Contains("Already exists in output so just deleting", output);
            Assert.False(existing.Has("input", "good.nzb.gz"));
            Assert.False(existing.Has("valid", "good.nzb.gz"));
        }

        [Fact]
        public void SettingsErrorsStopBeforeSorting()
        {
            ReleaseFolder folder = new ReleaseFolder();
            folder.WriteNzb("good.nzb.gz", "Good.Release", 3, 1000);

            // Run still writes test.conf, but the program is pointed at a name that does not
            // exist.
            Assert.Contains("Validator config file not found : missing.conf", folder.Run("", "missing.conf"));
            Assert.Contains("NntpServer not specified in config file", folder.Run("NntpUser=test\nNntpPassword=test\nRunTest=MinFiles:2\n"));
            Assert.Contains("OutputPathNotValid does not exist : nowhere", folder.Run(ReleaseFolder.Server + "OutputPathNotValid=nowhere\n"));
            // None of the three settings errors moved or deleted the NZB.
            Assert.True(folder.Has("input", "good.nzb.gz"));
        }
    }
}
