/*
 * Solves the scalar problem of the class summary through the INonLinearQ forms of SQ.Create and
 * checks convergence, the stop rule, the cost, numerical gradients and agreement between forms.
 * The shared fields hold the dynamics, their derivatives and the weights. Create builds the
 * default form, and InitTrajX gives the starting trajectory for the list forms.
 */
using System;
using System.Collections.Generic;
using IL.MatrixCalc;
using IL.SQ;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sage and White 372's problem: dx/dt = -x - 0.2 x^3 + m, Q = 10, Z = 1, x(0) = 2.
    /// </summary>
    public class NonLinearTests
    {
        private const int N = 100;
        private const double dt = 0.1;
        private static readonly CalcDelegate[] functions = { (k, deltaT, m, x) => -x[0] - 0.2 * x[0] * x[0] * x[0] + m[0] };
        /// <summary>
        /// Derivatives of functions[0]: with respect to x this is -1 - 0.6 x^2, and with respect to
        /// m (gradientsB) it is the constant 1.
        /// </summary>
        private static readonly CalcDelegate[,] gradientsA = { { (k, deltaT, m, x) => -1.0 - 0.6 * x[0] * x[0] } };
        private static readonly CalcDelegate[,] gradientsB = { { (k, deltaT, m, x) => 1.0 } };
        private static readonly Matrix Q = new Matrix(1, 1) { [0, 0] = 10.0 };
        private static readonly Matrix Z = new Matrix(1, 1) { [0, 0] = 1.0 };
        /// <summary>
        /// Increment of 0.01, passed instead of gradient delegates in the numerical form.
        /// </summary>
        private static readonly Vector inc = new Vector(1, 0.01);

        private static INonLinearQ Create(ConditionToStopDelegate stop = null)
        {
            return SQ.Create(functions, gradientsA, gradientsB, Q, Z, new Vector(1), new Vector(1), new Vector(1, 2.0), dt, N, stop);
        }

        private static List<Vector> InitTrajX()
        {
            List<Vector> res = SQ.CreateList(new Vector(1), N);
            // Only the first point is set, to x(0) = 2; the rest stay zero.
            res[0] = new Vector(1, 2.0);
            return res;
        }

        [Fact]
        public void ExactGradientsConvergeByDefaultStop()
        {
            INonLinearQ sq = Create();
            sq.RunOptimization();
            Assert.True(sq.NumOfIterations >= 2);
            Assert.True(sq.RelativeCostDifferenceInPerCent <= 1.0);
            // After 99 steps of 0.1 s the state is expected to equal zero to two decimal places.
            Assert.Equal(0.0, sq.State[N - 1][0], 2);
        }

        [Fact]
        public void NumericalGradientsGiveExactGradientControls()
        {
            INonLinearQ exact = Create();
            exact.RunOptimization();
            // The tolerance of 0.05 leaves room for the difference between finite-difference and
            // exact derivatives.
            INonLinearQ numeric = SQ.Create(functions, inc, inc, Q, Z, new Vector(1), new Vector(1), new Vector(1, 2.0), dt, N);
            numeric.RunOptimization();
            for (int k = 0; k < N; k++)
                Assert.Equal(exact.Control[k][0], numeric.Control[k][0], 0.05);
        }

        [Fact]
        public void CallersStopRuleEndsIterations()
        {
            INonLinearQ sq = Create((c, p, i) => i > 3);
            sq.RunOptimization();
            // The test expects a rule that first holds at i = 4 to leave three iterations.
            Assert.Equal(3, sq.NumOfIterations);
        }

        [Fact]
        public void CostMeasuresStateFromTarget()
        {
            // dx/dt = m from x(0) = 1 with target 1 stays there at no cost.
            CalcDelegate[] integrator = { (k, deltaT, m, x) => m[0] };
            // f = m has zero derivative in x, and gradientsB still fits because df/dm = 1.
            CalcDelegate[,] zero = { { (k, deltaT, m, x) => 0.0 } };
            INonLinearQ sq = SQ.Create(integrator, zero, gradientsB, Q, Z, new Vector(1, 1.0), new Vector(1), new Vector(1, 1.0), dt, N);
            sq.RunOptimization();
            Assert.Equal(0.0, sq.Cost, 6);
        }

        [Fact]
        public void AllFormsGiveTheSameControls()
        {
            INonLinearQ reference = Create();
            reference.RunOptimization();
            INonLinearQ[] forms =
            {
                SQ.Create(functions, gradientsA, gradientsB, Q, Z, new Vector(1), new Vector(1), SQ.CreateList(new Vector(1), N), InitTrajX(), dt),
                SQ.Create(functions, gradientsA, gradientsB, SQ.CreateList(Q, N), SQ.CreateList(Z, N), SQ.CreateList(new Vector(1), N),
                    SQ.CreateList(new Vector(1), N), SQ.CreateList(new Vector(1), N), InitTrajX(), dt)
            };
            foreach (INonLinearQ sq in forms)
            {
                sq.RunOptimization();
                // The forms with per-step lists and an explicit starting trajectory must match the
                // default form's iteration count and controls to ten decimal places.
                Assert.Equal(reference.NumOfIterations, sq.NumOfIterations);
                for (int k = 0; k < N; k++)
                    Assert.Equal(reference.Control[k][0], sq.Control[k][0], 10);
            }
        }
    }
}
