/*
 * Checks the output paths: a simulation against a closed-form solution, and the CSV writer's
 * columns, scaling, formats and separator under a decimal-comma culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IL.MatrixCalc;
using IL.SQ;
using Xunit;

namespace Tests
{
    public class OutputTests
    {
        [Fact]
        public void SimulationFollowsExactSolution()
        {
            // Test1's equation dx/dt = 2 t / x^2 with t = (k + 10) dt, solved by x = (3 t^2)^(1/3).
            CalcDelegate[] functions = { (k, deltaT, m, x) => 2 * (k + 10) * deltaT / (x[0] * x[0]) };
            List<Vector> input = SQ.CreateList(new Vector(1), 51);
            // x(0) = 1.44225 is (3 t^2)^(1/3) at t = 10 dt = 1. The 51 points end at t = 6, where
            // the exact value is 108^(1/3), and 1% is allowed.
            IList<Vector> state = SQ.Create(functions, input, new Vector(1, 1.44225), 0.1).Simulate(null, null, input);
            double exact = Math.Pow(3 * 6.0 * 6.0, 1.0 / 3.0);
            Assert.Equal(51, state.Count);
            Assert.InRange(state[50][0], 0.99 * exact, 1.01 * exact);
        }

        [Fact]
        public void CsvUsesConfigsAndDefaults()
        {
            Matrix one = new Matrix(1, 1) { [0, 0] = 1.0 };
            IBaseLQExt sq = SQ.Create(new Matrix(1, 1), one, one, one, new Vector(1, 1.0), 0.1, 3);
            sq.RunOptimization();
            List<OutputConfig> configs = new List<OutputConfig>
            {
                new OutputConfig { outputType = OutputType.Control, index = 0, title = "Force", scaleFactor = 2.0, format = "F3" }
            };
            // The name has no extension, and the test reads the file back with .csv appended.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out");
            // A culture with a decimal comma must not shift the columns.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            sq.Output2Csv(path, configs);
            // The expected values below are formatted after the invariant culture is restored, so
            // they use a dot.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string[] lines = File.ReadAllLines(path + ".csv");
            Assert.Equal(new[] { "Time,Force,x0", "0," + (2.0 * sq.Control[0][0]).ToString("F3") + ",1" }, lines[..2]);
            Assert.StartsWith("0.1,", lines[2]);
            // One header line plus one row for each point of the 3-point run.
            Assert.Equal(4, lines.Length);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
