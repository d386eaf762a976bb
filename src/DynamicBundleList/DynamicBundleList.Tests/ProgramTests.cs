/*
 * Drives the compiled DynamicBundleList as a child process against the SoftPro stub. Run writes a
 * JSON server file to a temp path and passes that path through SELECT_SERVER_DATA. It then
 * captures everything the program prints and fails unless the program exits with code 0 within a
 * minute. Each test checks that text and the files left in the CSVCodes folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DynamicBundleList.Tests
{
    /// <summary>Starts the built program on a server file written here, with standard input closed.</summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Assumes the test assembly runs four folders below the folder that holds the
        /// DynamicBundleList project; a different output layout breaks this path and the dll path
        /// in Run.
        /// </summary>
        static readonly string ProjectFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../DynamicBundleList"));
        static readonly string CsvFolder = Path.Combine(ProjectFolder, "CSVCodes");

        // The program appends to its CSVs: each test starts and ends with no CSV folder
        public ProgramTests() => Dispose();

        public void Dispose()
        {
            if (Directory.Exists(CsvFolder))
            {
                // Recursive, because a non-recursive delete throws on a folder that still holds
                // CSV files.
                Directory.Delete(CsvFolder, true);
            }
        }

        static string Run(string serverJson)
        {
            string serverFile = Path.GetTempFileName();
            File.WriteAllText(serverFile, serverJson);
            // Runs the already built Debug dll; the tests do not build the program themselves.
            var start = new ProcessStartInfo("dotnet", Path.Combine(ProjectFolder, "bin/Debug/DynamicBundleList.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The child inherits this process's environment, plus this variable for the stub to
            // read.
            start.Environment["SELECT_SERVER_DATA"] = serverFile;
            using var program = Process.Start(start);
            // With input closed, any console read in the program sees end of input instead of
            // waiting for a keypress.
            program.StandardInput.Close();
            // Output is read to the end before waiting, so the child cannot block on a full output
            // pipe while this process waits for it to exit.
            string output = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(60000), output);
            Assert.Equal(0, program.ExitCode);
            File.Delete(serverFile);
            return output;
        }

        [Fact]
        public void SignInWithoutDefaultProfileFailsAndWritesNothing()
        {
            // No profile is named Default, the profile that lets the second test sign in, so
            // authentication is expected to fail.
            string output = Run("""{ "Profiles": [ { "Path": "Admin" } ] }""");

            Assert.Contains("Authentication to Server Failed", output);
            Assert.False(Directory.Exists(CsvFolder));
        }

        [Fact]
        public void WritesDatedBundlesAndExceptionCodes()
        {
            // The Underwriter codes "TC1, TC2,TC3" split at commas: " TC2" keeps its leading space
            // and TC3 is in no row, so both are expected as exceptions. The rows for TC4 and TC5
            // add no lines.
            string output = Run("""
                {
                  "Profiles": [ { "Path": "Default" } ],
                  "Tables": {
                    "Work Acceptance - Underwriter": {
                      "Columns": [ "Title Companies", "Lookup Code" ],
                      "Rows": [ [ "TC1, TC2,TC3", "WAX1" ], [ "TC4", "Test" ], [ "TC5", "x" ] ]
                    },
                    "Work Acceptance - Title Company": {
                      "Columns": [ "WAState", "Profile", "Lookup Code" ],
                      "Rows": [
                        [ "ZZ", "All Other States", "TC1" ], [ "TX", "Texas", "TC 1" ],
                        [ "ZZ", "All Other States", "TC2" ]
                      ]
                    }
                  },
                  "Bundles": [
                    { "Name": "WAX1TX", "Items": [ "warrantydeed", "Survey", "Plat" ] },
                    { "Name": "WAX1ZZ", "Items": [ "Plat" ] }
                  ],
                  "Documents": [
                    { "Title": "Warranty Deed", "Enabled": true, "LastModifiedOn": "2025-03-01T10:00:00" },
                    { "Title": "Survey", "Enabled": true, "LastModifiedOn": "2024-05-02T00:00:00" },
                    { "Title": "Plat", "Enabled": false, "LastModifiedOn": "2026-01-01T00:00:00" }
                  ]
                }
                """);

            Assert.Contains("Done", output);
            // WAX1TX takes Warranty Deed's date, the newest enabled document matched by
            // "warrantydeed". Plat is newer but disabled, so WAX1ZZ, which has only Plat, gets
            // 1984-01-01. Dates are formatted in the current culture on both sides.
            Assert.Equal(new[]
            {
                "PackageName,LastUpdated,Notes",
                $"WAX1TX,{new DateTime(2025, 3, 1, 10, 0, 0)},,",
                $"WAX1ZZ,{new DateTime(1984, 1, 1)},,",
            }, File.ReadAllLines(Path.Combine(CsvFolder, "DynamicBundleCodes.csv")));
            // This file is spelled as the program writes it and has no header line.
            Assert.Equal(new[] { "WAX1, TC2,", "WAX1,TC3," }, File.ReadAllLines(Path.Combine(CsvFolder, "ExcpetionCodes.csv")));
        }
    }
}
