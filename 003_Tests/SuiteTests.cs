/*
 * Runs Problems.LinearTracking in a temporary working directory and checks its CSV output, then
 * the matrix self-checks.
 */
using System;
using System.IO;
using Test;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The only class that changes the working directory.
    /// </summary>
    public class SuiteTests
    {
        [Fact]
        public void LinearTrackingWritesItsCsvFilesAndReachesTheTarget()
        {
            string old = Directory.GetCurrentDirectory();
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // The output files are read back by relative names, so the run needs the temporary
                // folder as working directory. The finally block restores the old directory before
                // deleting the folder.
                Directory.SetCurrentDirectory(dir);
                Problems.LinearTracking();
                Assert.True(File.Exists("LinearTracking_Simulation.csv"));
                string[] lines = File.ReadAllLines("LinearTracking.csv");
                Assert.Equal("Time,m0 (Force),x0 (Displacement),x1 (Velocity)", lines[0]);
                Assert.Equal(42, lines.Length);
                // This is the last of 41 data rows, and column 2 is x0, which is expected to reach
                // 10 to two decimals.
                Assert.Equal(10.0, double.Parse(lines[41].Split(',')[2]), 2);
            }
            finally
            {
                Directory.SetCurrentDirectory(old);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MatrixSelfChecksPass()
        {
            Assert.True(Problems.TransposeMatrixTest());
            Assert.True(Problems.InverseMatrixTest());
        }
    }
}
