/*
 * Checks the linear forms of SQ.Create against known answers: a scalar regulator, its
 * first-iteration gains, tracking with constant and nearly constant weights, and the error raised
 * when a step's matrix cannot be inverted. Each test calls RunOptimization once before reading
 * Control, State, Cost or the flags.
 */
using System;
using System.Collections.Generic;
using IL.MatrixCalc;
using IL.SQ;
using Xunit;

namespace Tests
{
    public class LinearTests
    {
        /// <summary>
        /// Test2's problem: dx/dt = m, Q = Z = 1, x(0) = 1 over one second.
        /// </summary>
        private static IBaseLQExt CreateTest2()
        {
            Matrix one = new Matrix(1, 1) { [0, 0] = 1.0 };
            // A is the 1x1 zero matrix, so dx/dt = m, and 101 points at dt = 0.01 give the 100
            // steps of one second.
            return SQ.Create(new Matrix(1, 1), one, one, one, new Vector(1, 1.0), 0.01, 101);
        }

        [Fact]
        public void ConstantProblemGivesNearAnalyticControl()
        {
            IBaseLQExt sq = CreateTest2();
            sq.RunOptimization();
            // tanh(1) is about 0.7616, so the first control must lie within 0.01 of about -0.7616.
            Assert.Equal(-Math.Tanh(1.0), sq.Control[0][0], 0.01);
            Assert.True(sq.State[100][0] < sq.State[50][0] && sq.State[50][0] < 1.0);
            Assert.True(sq.Cost > 0.0);
        }

        [Fact]
        public void FirstIterationUsesTheGainsOfStepOne()
        {
            IBaseLQExt sq = CreateTest2();
            sq.RunOptimization();
            // These are Matrix == comparisons, which pass when every element differs by less than
            // 1e-10.
            Assert.True(sq.ConstFeedbackFor1stIteration == sq.InputAndFeedback[99].Feedback);
            Assert.True(sq.ConstInputFor1stIteration == sq.InputAndFeedback[99].Input);
        }

        [Fact]
        public void TrackingFollowsTargetThatSteps()
        {
            Matrix A = new Matrix(2, 2) { [0, 1] = 1.0 };
            Matrix B = new Matrix(2, 1) { [1, 0] = 1.0 };
            Matrix Q = new Matrix(2, 2) { [0, 0] = 10.0 };
            Matrix Z = new Matrix(1, 1) { [0, 0] = 0.01 };
            List<Vector> lstR = new List<Vector>();
            for (int k = 0; k < 100; k++)
                lstR.Add(new Vector(2) { [0] = k < 50 ? 1.0 : 2.0 });
            ITrackingLQ sq = SQ.Create(SQ.CreateList(A, 100), SQ.CreateList(B, 100), SQ.CreateList(Q, 100),
                SQ.CreateList(Z, 100), lstR, SQ.CreateList(new Vector(1), 100), new Vector(2), 0.1);
            sq.RunOptimization();
            // A, B, Q and Z each come from one matrix passed to SQ.CreateList, while the target
            // jumps from 1 to 2 at k = 50 (t = 5 s), so only the feedback is expected to count as
            // constant.
            Assert.True(sq.IsConstFeedbackFor1stIteration);
            Assert.False(sq.IsConstInputFor1stIteration);
            Assert.Equal(1.0, sq.State[30][0], 2);
            Assert.Equal(2.0, sq.State[80][0], 2);
        }

        [Fact]
        public void TrackingFromNonzeroStateFeedsBackOnIt()
        {
            Matrix one = new Matrix(1, 1) { [0, 0] = 1.0 };
            List<Matrix> lstQ = new List<Matrix>();
            for (int k = 0; k < 101; k++)
                lstQ.Add(new Matrix(1, 1) { [0, 0] = k < 50 ? 1.0 : 1.0001 });
            ITrackingLQ sq = SQ.Create(SQ.CreateList(new Matrix(1, 1), 101), SQ.CreateList(one, 101), lstQ,
                SQ.CreateList(one, 101), SQ.CreateList(new Vector(1), 101), SQ.CreateList(new Vector(1), 101),
                new Vector(1, 1.0), 0.01);
            sq.RunOptimization();
            Assert.False(sq.IsConstFeedbackFor1stIteration);
            Assert.True(sq.Control[0][0] < -0.5);
            Assert.True(sq.State[1][0] < 1.0);
        }

        [Fact]
        public void SingularStepNamesTheStep()
        {
            Matrix zero = new Matrix(1, 1);
            IBaseLQExt sq = SQ.Create(zero, zero, new Matrix(1, 1) { [0, 0] = 1.0 }, zero, new Vector(1, 1.0), 0.1, 5);
            Exception exc = Assert.ThrowsAny<Exception>(() => sq.RunOptimization());
            // With B and Z zero, the test expects the InvalidOperationException that Matrix.Inv
            // throws for a singular matrix, wrapped with k = 4, the last index of 5 points.
            Assert.StartsWith("Exception in InverseRun, k = 4", exc.Message);
            Assert.IsType<InvalidOperationException>(exc.InnerException);
        }
    }
}
