/*
 * Sets up and runs a series of optimal-control test problems with the IL.SQ solver and the
 * IL.MatrixCalc types, and adds two matrix self-checks. Each problem builds its dynamics as
 * CalcDelegate arrays, plus tables of their partial derivatives for the exact-gradient runs. It
 * then calls the static Create from SQ, runs RunOptimization and writes CSV files through
 * Output2Csv, and several problems print iteration details through OutputExecutionDetails. The
 * manipulator problem shares private static state: it rewrites xInit and xFinal before each
 * list-based run, and the VectorsR2 and InitTrajX getters read them when Create's arguments are
 * evaluated. The order of those assignments and calls therefore matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using IL.MatrixCalc;
using IL.SQ;

using static IL.SQ.SQ;
using static System.Math;



namespace Test
{
    /// <summary>
    /// Holds shared constants and helpers for every problem. The class-level dt and N are shadowed
    /// inside several methods by locals of the same name, so each method's own values apply there.
    /// </summary>
    public static class Problems
    {

        private const double M1 = 1.0;
        private const double M2 = 1.0;
        private const double L1 = 1.0;
        private const double L2 = 1.0;
        /// <summary>
        /// Gravity term used by X1Prim and X3Prim.
        /// </summary>
        private const double g  = 9.81;

        /// <summary>
        /// Control and state sizes of the manipulator problem: two torques, and four states made of
        /// two angles each followed by its rate. InitTrajM and InitTrajX size their vectors with
        /// these.
        /// </summary>
        private const int dimensionM = 2; // =1*2
        private const int dimensionX = 4; // =2*2

        /// <summary>
        /// Default step and point count; 1001 points spaced 0.01 apart span 10 time units. The
        /// N-length lists of the manipulator problem use this N, while LinearTracking, VanDerPol,
        /// Test1 and Test2 declare their own.
        /// </summary>
        private const double dt = 0.01;
        private const int N = 1001;

        /// <summary>
        /// Linear tracking of a double integrator. A couples state 0 to state 1, and B feeds the
        /// single control only into state 1, scaled by 1/deltaT.
        /// </summary>
        public static void LinearTracking()
        {
            Console.WriteLine("Begin \"Linear Tracking\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0 (Force)", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0 (Displacement)" },
                    new OutputConfig { outputType = OutputType.State, index = 1, title = "x1 (Velocity)" }
                };

            // One position-velocity pair per control, so the state size is twice the control size.
            int dimM = 1;
            int dimX = 2 * dimM;

            // These locals shadow the class dt and N, so this problem uses a step of 1.0 and 41
            // points, and B[1, 0] becomes 1.
            double deltaT = 1.0;
            int N = 41;

            Matrix A = new Matrix(2, 2)
            {
                [0, 0] = 0.0, [0, 1] = 1.0,
                [1, 0] = 0.0, [1, 1] = 0.0,
            };

            Matrix B = new Matrix(dimX, dimM)
            {
                [0, 0] = 0.0,
                [1, 0] = 1 / deltaT,
            };

            // Target state: displacement 10 with zero velocity.
            Vector xd = new Vector(dimX)
            {
                [0] = 10.0,
                [1] = 0.0,
            };

            Vector md = new Vector(dimM)
            {
                [0] = 0.0,
            };

            // ac is state-by-state with diagonal entries 1 and 3, noM is control-by-control with
            // its only entry zero, and R is a state-sized vector with nothing set. They fill the
            // same argument slots that Test2 fills with its own matrices and vectors.
            Matrix ac = new Matrix(dimX, dimX) { [0, 0] = 1.0, [1, 1] = 3.0 };
            Matrix noM = new Matrix(dimM, dimM) { [0, 0] = 0.0 };

            Vector R = new Vector(dimX);

            // Create returns a nullable result, hence the ! before chaining. Each later call is
            // made on what the previous one returned: optimize, then write the CSV, then simulate.
            Create(A, B, ac, noM, xd, md, R, deltaT, N)
                !.RunOptimization()
                .Output2Csv("LinearTracking", outputConfigs, null, null)
                .Simulate("LinearTracking_Simulation", outputConfigs, null);

            Console.WriteLine($"End \"Linear Tracking\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Two-state problem whose first state equation contains the product x0*m0, so the control
        /// enters multiplicatively.
        /// </summary>
        public static void Bilinear()
        {
            Console.WriteLine($"Begin \"{nameof(Bilinear)}\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0" },
                    new OutputConfig { outputType = OutputType.State, index = 1, title = "x1" }
                };

            // X_0 = (0.15, 0) is passed as the last state-sized vector, the same slot that takes
            // XInit in the manipulator runs.
            Vector X_0 = new Vector(2) { [0] = 0.15, [1] = 0.00 };
            Vector R_transposed = new Vector(2) { [0] = 0.00, [1] = 0.00 };
            Vector x_d = new Vector(1) { [0] = 0.00 };
            Matrix Z = new Matrix(2, 2) { [0 , 0] = 100.0, [1, 1] = 10.0 };
            Matrix Q = new Matrix(1, 1) { [0, 0] = 2.0};

            // Coefficients of the linear part, e.g. a00 = 26/12 ≈ 2.167 and a10 = -1000/60 ≈
            // -16.67.
            var a00 = 26.0 / 12.0;
            var a01 = 5.0 / 12.0;
            var a10 = -1000.0 / 60.0;
            var a11 = -160.0 / 60.0;
            var b0 = -3.0 / 24.0;

            // One delegate per state equation, each taking the step index k, the step length, the
            // control vector m and the state vector x.
            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => a00 * x[0] + a01 * x[1] + b0 * m[0] - x[0] * m[0],
                (k, deltaT, m, x) => a10 * x[0] + a11 * x[1]
            };

            // A_x[i, j] is the partial derivative of A[i] with respect to x[j]. For example,
            // differentiating a00*x0 + a01*x1 + b0*m0 - x0*m0 by x0 gives a00 - m0. Any change to
            // A must be mirrored here, or the exact gradients stop matching the dynamics.
            CalcDelegate[,] A_x =
            {
                { (k, deltaT, m, x) => a00 - m[0], (k, deltaT, m, x) => a01 },
                { (k, deltaT, m, x) => a10,        (k, deltaT, m, x) => a11 }
            };

            // A_m[i, 0] is the partial derivative of A[i] by m0: b0 - x0 for the first equation
            // and zero for the second, which has no control term.
            CalcDelegate[,] A_m =
            {
                { (k, deltaT, m, x) => b0 - x[0] },
                { (k, deltaT, m, x) => 0.0 }
            };

            (Create(A, A_x, A_m, Z, Q, R_transposed, x_d, X_0, dt, 301, (currCost, prevCost, iteration) => iteration > 1)!
                .RunOptimization()
                .Output2Csv("Bilinear_ExactGrads", outputConfigs, null, null) as INonLinearQ)
                .OutputExecutionDetails(true);


            Console.WriteLine($"End \"{nameof(Bilinear)}\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Square and cube helpers used inside the dynamics and derivative delegates.
        /// </summary>
        private static double Sq(double x) => x * x;
        private static double Cube(double x) => x * Sq(x);

        /// <summary>
        /// Prints a short report after RunOptimization. The argument is dereferenced with !, so
        /// callers that get it through an as cast rely on the result implementing INonLinearQ;
        /// otherwise the first property read throws.
        /// </summary>
        private static void OutputExecutionDetails(this INonLinearQ? dynamicSystem, bool isExactGradient)
        {
            var nOfIter = dynamicSystem!.NumOfIterations;
            var relDiff = dynamicSystem!.RelativeCostDifferenceInPerCent;

            // isExactGradient only chooses the label. Callers pass true for runs built with
            // derivative tables and false for runs built with increment vectors.
            Console.WriteLine((isExactGradient ? "Exact" : "Numerical") + " gradients calculation.");
            Console.WriteLine($"Num. of steps = {nOfIter}");

            // With one iteration the report shows the two first-iteration constancy flags.
            // Otherwise it prints the relative cost change with G3, three significant digits, so
            // 0.012345 prints as 0.0123.
            if (nOfIter == 1)
            {
                Console.WriteLine($"Is feedback constant? {dynamicSystem!.IsConstFeedbackFor1stIteration}");
                Console.WriteLine($"Is input    constant? {dynamicSystem!.IsConstInputFor1stIteration}");
            }
            else Console.WriteLine($"Relative cost difference {relDiff:G3} per cent");
        }

        /// <summary>
        /// Solves one two-state problem twice, first with the hand-written derivative tables and
        /// then with increment vectors in their place. Each result goes to its own CSV and report
        /// so the two can be compared.
        /// </summary>
        public static void IeeeAutCtrl2000()
        {
            Console.WriteLine($"Begin \"{nameof(IeeeAutCtrl2000)}\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0" },
                    new OutputConfig { outputType = OutputType.State, index = 1, title = "x1" }
                };

            var init = new Vector(2) { [0] = 3.0, [1] = -2.0 };
            var X_0 = new Vector(2) { [0] = 0.0, [1] = 0.0 };
            var R_transposed = new Vector(1) { [0] = 0.0 };
            var Z = new Matrix(2, 2) { [1, 1] = 1.0 };
            var Q = new Matrix(1, 1) { [0, 0] = 1.0 };

            // x0 is driven by x1, and x1 by a nonlinear function of x0 plus 4*x1 and 3*m0.
            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => x[1],
                (k, deltaT, m, x) => -x[0] * (PI / 2 + Atan(5 * x[0])) - 5 * Sq(x[0]) / (2 * (1 + 25 * Sq(x[0]))) + 4 * x[1] + 3 * m[0]
            };

            // Entry [1, 0] sums two derivatives. -x0*(pi/2 + atan(5x0)) gives -(pi/2 + atan(5x0))
            // - 5x0/(1 + 25x0²), and -5x0²/(2(1 + 25x0²)) gives -5x0/(1 + 25x0²)², the last
            // fraction in that entry.
            CalcDelegate[,] A_x =
            {
                { (k, deltaT, m, x) => 0.0, (k, deltaT, m, x) => 1.0 },
                { (k, deltaT, m, x) => -(PI / 2 + Atan(5 * x[0])) - 5 * x[0] / (1 + 25 * Sq(x[0])) - 5 * x[0] / Sq(1 + 25 * Sq(x[0])),
                  (k, deltaT, m, x) => 4.0 }
            };

            CalcDelegate[,] A_m =
            {
                { (k, deltaT, m, x) => 0.0 },
                { (k, deltaT, m, x) => 3.0 },
            };

            // Arguments go by shape, not by name. Across the nonlinear calls the local names
            // change, but each call takes a state-by-state matrix, a control-by-control matrix, a
            // state vector, a control vector and a state vector, in that order. Here Z is 2x2, Q
            // is 1x1, X_0 and init have two entries, and R_transposed has one.
            var ndq = Create(A, A_x, A_m, Z, Q, X_0, R_transposed, init, dt, N, (currCost, prevCost, iteration) => iteration > 1)!;

            ndq.RunOptimization();
            ndq.Output2Csv($"{nameof(IeeeAutCtrl2000)}_ExactGrads", outputConfigs, null, null);
            OutputExecutionDetails(ndq, true);

            // The increment equals the time step, 0.01.
            var deltaX = dt;

            // Two vectors filled with deltaX take the place of A_x and A_m. They are sized to the
            // control count (one) and then the state count (two), the same order as IncM and IncX
            // in the manipulator calls.
            var numDq = Create(A, new Vector(1, deltaX), new Vector(2, deltaX), Z, Q, X_0, R_transposed, init, dt, N, (currCost, prevCost, iteration) => iteration > 1)!
                .RunOptimization()
                .Output2Csv($"{nameof(IeeeAutCtrl2000)}_NumGrads", outputConfigs, null, null) as INonLinearQ;

            OutputExecutionDetails(numDq, false);

            Console.WriteLine($"End \"{nameof(IeeeAutCtrl2000)}\"{Environment.NewLine}{Environment.NewLine}");
        }

        public static void Jmcs2012()
        {
            Console.WriteLine($"Begin \"{nameof(Jmcs2012)}\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0" },
                    new OutputConfig { outputType = OutputType.State, index = 1, title = "x1" }
                };

            var init = new Vector(2) { [0] = 0.0, [1] = 0.0 };
            var X_0 = new Vector(1) { [0] = 0.0 };
            var R_transposed = new Matrix(2, 2) { [0, 0] = 1.0, [1, 1] = 1.0 };
            var x_d = new Matrix(1, 1) { [0, 0] = 1.0 };
            var Z = new Vector(2) { [0] = -0.8 };

            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => x[0] * x[1] + x[1],
                (k, deltaT, m, x) => -x[0] + x[1] + x[1] * x[1] + m[0]
            };

            // Row 0 differentiates x0*x1 + x1 into x1 and x0 + 1; row 1 differentiates -x0 + x1 +
            // x1² + m0 into -1 and 2*x1 + 1.
            CalcDelegate[,] A_x =
            {
                { (k, deltaT, m, x) => x[1], (k, deltaT, m, x) => x[0] + 1.0 },
                { (k, deltaT, m, x) => -1.0,         (k, deltaT, m, x) => 2 * x[1] + 1.0 } 
            };

            // Only the second equation contains m0, with coefficient 1.
            CalcDelegate[,] A_m =
            {
                { (k, deltaT, m, x) => 0.0 },
                { (k, deltaT, m, x) => 1.0 }
            };


            // This predicate returns true only once iters exceeds 50, unlike the iteration > 1
            // predicates elsewhere; the cost arguments c1 and c0 are not used.
            var ans = Create(A, A_x, A_m, R_transposed, x_d, init, X_0, Z, dt, 101, (c1, c0, iters) => iters > 50)
                       !.RunOptimization();

            (ans.Output2Csv("Jmcs2012_ExactGrad", outputConfigs, null, null) as INonLinearQ)
               .OutputExecutionDetails(true);

            Console.WriteLine($"End \"{nameof(Jmcs2012)}\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Rayleigh oscillator with a cubic damping term, solved with derivative tables and then
        /// with increments of 0.1. Both runs pass null in place of a stopping predicate.
        /// </summary>
        public static void Rayleigh()
        {
            Console.WriteLine($"Begin \"Rayleigh, TomLabOpt 91\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0" },
                    new OutputConfig { outputType = OutputType.State, index = 1, title = "x1" }
                };

            var init = new Vector(2) { [0] = 0.0, [1] = 0.0 };
            var X_0 = new Vector(1) { [0] = 0.0 };
            var R_transposed = new Matrix(2, 2) { [0, 0] = 1.0 };
            var x_d = new Matrix(1, 1) { [0, 0] = 1.0 };
            var Z = new Vector(2) { [0] = -5.0, [1] = -5.0};

            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => x[1],
                (k, deltaT, m, x) => -x[0] + (1.4 - 0.14 * Sq(x[1])) * x[1] + 4.0 * m[0]
            };

            // Entry [1, 1] differentiates (1.4 - 0.14*x1²)*x1 into 1.4 - 0.42*x1², written here as
            // -3*0.14*Sq(x1) + 1.4.
            CalcDelegate[,] A_x =
            {
                { (k, deltaT, m, x) => 0.0, (k, deltaT, m, x) => 1.0 },
                { (k, deltaT, m, x) => -1.0,        (k, deltaT, m, x) => -3 * 0.14 * Sq(x[1]) + 1.4 }
            };

            CalcDelegate[,] A_m =
            {
                { (k, deltaT, m, x) => 0.0 },
                { (k, deltaT, m, x) => 4.0 }
            };

            var ans = Create(A, A_x, A_m, R_transposed, x_d, init, X_0, Z, dt, 501, null)
               !.RunOptimization();

            (ans.Output2Csv("Rayleigh_ExactGrads", outputConfigs, null, null) as INonLinearQ)
               .OutputExecutionDetails(true);

            var deltaX = 0.1;

            // ans is reassigned here, so the exact-gradient result is no longer referenced after
            // its report.
            ans = Create(A, new Vector(1, deltaX), new Vector(2, deltaX), R_transposed, x_d, init, X_0, Z, dt, 501, null)
               !.RunOptimization();

            (ans.Output2Csv("Rayleigh_NumGrads", outputConfigs, null, null) as INonLinearQ)
               .OutputExecutionDetails(false);

            Console.WriteLine($"End \"{nameof(Rayleigh)}, TomLabOpt 91\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Scalar problem with rate -x² + m, solved with exact and numerical gradients over 100
        /// steps. A closed-form control is then simulated to compare with the book result cited
        /// below.
        /// </summary>
        public static void SageWhitePage313()
        {
            Console.WriteLine("Begin \"Sage & White, page 313\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0" }
                };

            // All one-element objects. They are passed as x_d, Z, X_0, R_transposed, Q, which by
            // shape is again two matrices followed by three vectors.
            var X_0 = new Vector(1);
            var R_transposed = new Vector(1);
            var x_d = new Matrix(1, 1);
            var Z = new Matrix(1, 1);

            X_0[0] = 0.0;
            R_transposed[0] = 0.0;
            x_d[0, 0] = 1.0;
            Z[0, 0] = 1.65;

            var Q = new Vector(1);
            Q[0] = 10.0;

            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => -Sq(x[0]) + m[0]
            };

            // The derivative of -x² + m by x is -2x.
            CalcDelegate[,] A_x =
            {
                { (k, deltaT, m, x) => -2 * x[0] }
            };

            CalcDelegate[,] A_m =
            {
                { (k, deltaT, m, x) => 1.0 }
            };

            var ex = Create(A, A_x, A_m, x_d, Z, X_0, R_transposed, Q, dt, 100, null)
                     !.RunOptimization();

            (ex.Output2Csv("SW313_ExactGrads", outputConfigs, null, null) as INonLinearQ)
              .OutputExecutionDetails(true);

            var deltaX = dt;

            var Approx = Create(A, new Vector(1, deltaX), new Vector(1, deltaX), x_d, Z, X_0, R_transposed, Q, dt, 100, null)
                     !.RunOptimization();

            (Approx.Output2Csv("SW313_NumGrads", outputConfigs, null, null) as INonLinearQ)
                  .OutputExecutionDetails(false);


            // The graph should match Sage & White_Computer Control of Processes, page 313
            // where the optimal m(t) = -0.5*(1-(1+10*t)^2/121), t=[0, dt, 2*dt, ..., 99*dt]

            var m_star = new List<Vector>();

            // The loop count matches the 100 steps of the optimization runs. At i = 0 the control
            // is -0.5*(1 - 1/121) ≈ -0.496. At i = 99, t = 0.99 gives 10.9² = 118.81, so m ≈
            // -0.5*(1 - 0.9819) ≈ -0.009, tending to zero as t approaches 1.
            for (int i = 0; i < 100; i++)
            {
                var v = new Vector(1);
                v[0] = -0.5 * (1.0 - Sq(1 + 10 * i * dt) / 121.0);
                m_star.Add(v);
            }

            // Builds a system from the dynamics, the control list, the vector Q and the step. Q is
            // the same vector the optimization calls take last, so the simulation starts where
            // they do.
            var linSys = Create(A, m_star, Q, dt);
            linSys.Simulate("SW313_Simulation", outputConfigs, null);

            Console.WriteLine($"End \"Sage & White, page 313\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Scalar cubic problem run with a time step of 0.1 passed directly, while the increment
        /// deltaX stays at the class dt of 0.01.
        /// </summary>
        public static void SageWhitePage372()
        {
            Console.WriteLine("Begin \"Sage & White, page 372\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0" }
                };

            var X_0 = new Vector(1);
            var R_transposed = new Vector(1);
            var x_d = new Matrix(1, 1);
            var Z = new Matrix(1, 1);

            X_0[0] = 0.0;
            R_transposed[0] = 0.0;
            x_d[0, 0] = 10.0;
            Z[0, 0] = 1.0;

            var Q = new Vector(1);

            Q[0] = 2.0;

            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => -x[0] - 0.2 * Cube(x[0]) + m[0]
            };

            // The derivative of -x - 0.2x³ is -1 - 0.6x², written as -1.0 - 3*0.2*Sq(x).
            CalcDelegate[,] A_x =
            {
                { (k, deltaT, m, x) => -1.0 - 3 * 0.2 * Sq(x[0]) }
            };

            CalcDelegate[,] A_m =
            {
                { (k, deltaT, m, x) => 1.0 }
            };

            var ex = Create(A, A_x, A_m, x_d, Z, X_0, R_transposed, Q, 0.1, 100, null)
                                             !.RunOptimization();

            (ex.Output2Csv("SW372_ExactGrads", outputConfigs, null, null) as INonLinearQ)
              .OutputExecutionDetails(true);

            var deltaX = dt;

            var Approx = Create(A, new Vector(1, deltaX), new Vector(1, deltaX), x_d, Z, X_0, R_transposed, Q, 0.1, 100, null)
                                             !.RunOptimization();

            (Approx.Output2Csv("SW372_NumGrads", outputConfigs, null, null) as INonLinearQ)
                  .OutputExecutionDetails(false);

            Console.WriteLine($"End \"Sage & White, page 372\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Four runs of the two-link arm, all using IncM and IncX rather than derivative tables.
        /// The first two use single matrices and vectors; the last two use per-step lists whose
        /// targets ramp between xInit and xFinal. After each run, a constant first-iteration
        /// feedback or input, when present, is written to a text file.
        /// </summary>
        public static void TwoLinkManipulator()
        {
            Console.WriteLine("Begin \"Two-Link Manipulator\"");
            // The solver works in radians. The 1/aDegree factor turns angles into degrees and
            // rates into degrees per time unit in the CSV, while the torques stay unscaled.
            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "T1" },
                    new OutputConfig { outputType = OutputType.Control, index = 1, title = "T2" },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "theta1", scaleFactor = 1.0 / aDegree },
                    new OutputConfig { outputType = OutputType.State, index = 1, title = "w1", scaleFactor = 1.0 / aDegree },
                    new OutputConfig { outputType = OutputType.State, index = 2, title = "theta2", scaleFactor = 1.0 / aDegree },
                    new OutputConfig { outputType = OutputType.State, index = 3, title = "w2", scaleFactor = 1.0 / aDegree }
                };

            // State order is theta1, w1, theta2, w2: each angle equation returns its rate, and
            // each rate equation comes from X1Prim or X3Prim.
            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => X0Prim(x),
                (k, deltaT, m, x) => X1Prim(x, m),
                (k, deltaT, m, x) => X2Prim(x),
                (k, deltaT, m, x) => X3Prim(x, m)
            };

            // R1(48.5, 32) and XInit(0, 0) take angles in degrees and put radians into slots 0 and
            // 2.
            var nonlin = Create(A, IncM, IncX, Q1, Z1, R1(48.5, 32), U1, XInit(0, 0), dt, N, (currCost, prevCost, iteration) => iteration > 1)
                                                                        !.RunOptimization()
                                                                        .Output2Csv("TwoLinkManipulator11_NumGrads", outputConfigs, null, null) as INonLinearQ;
            nonlin.OutputExecutionDetails(false);

            // The constant feedback and input are read only when their flags are set; the ! there
            // relies on them being non-null whenever the flag is true.
            if (nonlin!.IsConstFeedbackFor1stIteration)
                OutputFeedback("TwoLinkManipulator11_Feedback.txt", nonlin!.ConstFeedbackFor1stIteration!);

            if (nonlin!.IsConstInputFor1stIteration)
                OutputInput("TwoLinkManipulator11_Input.txt", nonlin!.ConstInputFor1stIteration!);

            var lin = Create(A, IncM, IncX, Q1, Z1, R1(66.5, -19), U1, XInit(45, 30), dt, N, (currCost, prevCost, iteration) => iteration > 1)
                                                                        !.RunOptimization()
                                                                        .Output2Csv("TwoLinkManipulator12_NumGrads", outputConfigs, null, null) as INonLinearQ;
            lin.OutputExecutionDetails(false);

            if (lin!.IsConstFeedbackFor1stIteration)
                OutputFeedback("TwoLinkManipulator12_Feedback.txt", lin!.ConstFeedbackFor1stIteration!);

            if (lin!.IsConstInputFor1stIteration)
                OutputInput("TwoLinkManipulator12_Input.txt", lin!.ConstInputFor1stIteration!);

            // These writes must precede the Create call below. VectorsR2 and InitTrajX read xInit
            // and xFinal, in degrees, when they are evaluated as arguments.
            xInit[0] = 0.0;
            xInit[2] = 0.0;

            xFinal[0] = 48.6;
            xFinal[2] = 32.0;

            // The list overload takes one Q, Z, R and U per step, plus initial control and state
            // trajectories, all N = 1001 long, in place of single objects and a point count.
            var approx_21 = Create(A, IncM, IncX, MatricesQ2, MatricesZ2, VectorsR2, VectorsU2, InitTrajM, InitTrajX, dt, (currCost, prevCost, iteration) => iteration > 1)
                                                                        !.RunOptimization()
                                                                        .Output2Csv("TwoLinkManipulator21_NumGrads", outputConfigs, null, null) as INonLinearQ;
            approx_21.OutputExecutionDetails(false);

            if (approx_21!.IsConstFeedbackFor1stIteration)
                OutputFeedback("TwoLinkManipulator21_Feedback.txt", approx_21!.ConstFeedbackFor1stIteration!);

            if (approx_21!.IsConstInputFor1stIteration)
                OutputInput("TwoLinkManipulator21_Input.txt", approx_21!.ConstInputFor1stIteration!);

            // Second list run: the ramp now goes from (45, 30) to (66.5, -20.5) degrees. approx_21
            // has already consumed the earlier values.
            xInit[0] = 45.0;
            xInit[2] = 30.0;

            xFinal[0] = 66.5;
            xFinal[2] = -20.5;

            var approx_22 = Create(A, IncM, IncX, MatricesQ2, MatricesZ2, VectorsR2, VectorsU2, InitTrajM, InitTrajX, dt, (currCost, prevCost, iteration) => iteration > 1)
                                                                        !.RunOptimization()
                                                                        .Output2Csv("TwoLinkManipulator22_NumGrads", outputConfigs, null, null) as INonLinearQ;
            approx_22.OutputExecutionDetails(false);

            if (approx_22!.IsConstFeedbackFor1stIteration)
                OutputFeedback("TwoLinkManipulator22_Feedback.txt", approx_22!.ConstFeedbackFor1stIteration!);

            if (approx_22!.IsConstInputFor1stIteration)
                OutputInput("TwoLinkManipulator22_Input.txt", approx_22!.ConstInputFor1stIteration!);


            Console.WriteLine($"End \"Two-Link Manipulator\"{Environment.NewLine}{Environment.NewLine}");
        }


        /// <summary>
        /// Radians per degree, π/180 ≈ 0.0174533: multiplying converts degrees to radians, dividing
        /// converts back.
        /// </summary>
        private static readonly double aDegree = 0.017453292519943295; // 2pi/360
        /// <summary>
        /// Half a degree in radians, ≈ 0.0087266, used as every entry of IncX and IncM.
        /// </summary>
        private static readonly double delta = aDegree * 0.5;

        /// <summary>
        /// Expression-bodied, like Z1, U1, Q2, Z2 and U2, so each access builds a new object.
        /// Diagonal 5000 sits on the two angle slots and zero on the two rate slots.
        /// </summary>
        private static Matrix Q1 => new Matrix(4, 4) 
        { 
            [0, 0] = 5000.0, [1, 1] = 0.0,
            [2, 2] = 5000.0, [3, 3] = 0.0
        };

        /// <summary>
        /// The 2x2 unit matrix, one diagonal entry per torque.
        /// </summary>
        private static Matrix Z1 => Matrix.UnitMatrix(2) * 1.0;

        /// <summary>
        /// Converts the two target angles from degrees to radians in slots 0 and 2 and sets both
        /// rates to zero.
        /// </summary>
        private static Vector R1(double finalDesirableTeta1_inDegrees, double finalDesirableTeta2_inDegrees) =>
            new Vector(4)
            {
                [0] = finalDesirableTeta1_inDegrees * aDegree, [1] = 0.0,
                [2] = finalDesirableTeta2_inDegrees * aDegree, [3] = 0.0
            };

        private static Vector U1 => new Vector(2);

        private static Matrix Q2 => new Matrix(4, 4)
        {
            [0, 0] = 1.0, [1, 1] = 1.0,
            [2, 2] = 1.0, [3, 3] = 1.0
        };

        /// <summary>
        /// Unlike Z1, no entries are set.
        /// </summary>
        private static Matrix Z2 => new Matrix(2, 2);

        private static Vector U2 => new Vector(2);

        /// <summary>
        /// Start and end angles of the ramp, in degrees, in slots 0 and 2; slots 1 and 3 are never
        /// written. TwoLinkManipulator rewrites them before each list-based run.
        /// </summary>
        private static Vector xInit  = new Vector(4);
        private static Vector xFinal = new Vector(4);

        /// <summary>
        /// Each list holds N entries taken from one evaluation of Q2 or Z2, one per time point.
        /// </summary>
        public static List<Matrix> MatricesQ2        { get { Matrix q = Q2; var res = new List<Matrix>(); for (int i = 0; i < N; i++) res.Add(q); return res;} }
        public static List<Matrix> MatricesZ2        { get { Matrix z = Z2; var res = new List<Matrix>(); for (int i = 0; i < N; i++) res.Add(z); return res;} }
        /// <summary>
        /// Builds the per-step target. For the first finish = 600 steps the two angles move
        /// linearly from xInit toward xFinal, with entry n at xInit + (n + 1)*step, so entry 599
        /// reaches xFinal. Entries 600 to N - 1 hold the final angles, and all values are converted
        /// to radians. Example: xInit 0 and xFinal 48.6 give a step of 0.081 degrees, so entry 0 is
        /// 0.081 and entry 299 is 24.3 degrees.
        /// </summary>
        public static List<Vector> VectorsR2         { get 
                                                       { 
                                                           var res = new List<Vector>();
                                                           var R = new Vector(4);

                                                           int finish = 600;
                                                           double deltaX1 = (xFinal[0] - xInit[0]) / finish;
                                                           double deltaX2 = (xFinal[2] - xInit[2]) / finish;

                                                           var x = new Vector(4);
                                                           x[0] = aDegree * xFinal[0];
                                                           x[2] = aDegree * xFinal[2];

                                                           for (int n = 0; n < N; ++n)
                                                           {
                                                               if (n < finish)
                                                               {
                                                                   // A new vector for each ramp step; its rate slots 1
                                                                   // and 3 are not set.
                                                                   R = new Vector(4);
                                                                   R[0] = aDegree * (xInit[0] + deltaX1 * (n + 1));
                                                                   R[2] = aDegree * (xInit[2] + deltaX2 * (n + 1));
                                                               }
                                                               else R = x;

                                                               res.Add(R);
                                                           }

                                                           return res;
                                                       } 
                                                     }
        
        /// <summary>
        /// N entries from one evaluation of U2.
        /// </summary>
        public static List<Vector> VectorsU2         { get { Vector u = U2; var res = new List<Vector>(); for (int i = 0; i < N; i++) res.Add(u); return res;} }
        /// <summary>
        /// Start angles in degrees converted to radians in slots 0 and 2; the rates are not set.
        /// </summary>
        private static Vector XInit(double initTeta1_inDegrees, double initTeta2_inDegrees) => new Vector(4) 
        { 
            [0] = initTeta1_inDegrees * aDegree, 
            [2] = initTeta2_inDegrees * aDegree
        };

        /// <summary>
        /// Starts from CreateList's N-entry list of dimensionX-sized vectors and replaces entry 0
        /// with xInit in radians. The scaling goes through a Matrix cast and back through ToVector.
        /// </summary>
        private static List<Vector> InitTrajX        { get 
                                                       { 
                                                            var res = CreateList(new Vector(dimensionX), N);
                                                            res[0] = ((Matrix)xInit * aDegree).ToVector;
                                                            return res;
                                                       } 
                                                    }

        /// <summary>
        /// N control vectors of size dimensionM, with nothing set.
        /// </summary>
        private static List<Vector> InitTrajM        { get 
                                                       { 
                                                           return CreateList(new Vector(dimensionM), N); 
                                                       } 
                                                    }
     
        /// <summary>
        /// Increment vectors sized to the four states and the two controls, each entry half a
        /// degree in radians.
        /// </summary>
        private static Vector IncX                   => new Vector(4, delta);
        private static Vector IncM                   => new Vector(2, delta);

        /// <summary>
        /// theta1 changes at rate w1.
        /// </summary>
        private static double X0Prim(Vector x) => x[1];
        /// <summary>
        /// Computes the rate of w1 from velocity, gravity and torque terms, with m[0] and m[1] the
        /// two torques. The denominator is 2 - cos²(theta1 - theta2); since cos² lies in [0, 1], it
        /// stays between 1 and 2 and never reaches zero.
        /// </summary>
        private static double X1Prim(Vector x, Vector m)
        {
            var numer1 = -1.0 * Sq(x[1]) * S13(x) * C13(x) + g * C3(x) * C13(x) - 1.0 * Sq(x[3]) * S13(x) - 2*g * C1(x) + m[0] / 1.0 + m[1] / 1.0;
            var denom1 = 2.0 - 1.0 * (C13(x) * C13(x));
            
            return numer1 / denom1;
        }
        /// <summary>
        /// theta2 changes at rate w2.
        /// </summary>
        private static double X2Prim(Vector x) => x[3];
        /// <summary>
        /// Same denominator as X1Prim. Here m[0] enters with a minus sign and m[1] with a plus
        /// sign.
        /// </summary>
        private static double X3Prim (Vector x, Vector m)
        {
            var numer2 = 1.0 * Sq(x[3]) * S13(x) * C13(x) + 2*g * C1(x) * C13(x) + 2.0*Sq(x[1])*S13(x) - 2*g*C3(x) - m[0]/1.0 + m[1]/1.0;
            var denom2 = 2.0 - 1.0 * (C13(x) * C13(x));

            return numer2 / denom2;
        }
        /// <summary>
        /// Shorthands for the sine and cosine of theta1 - theta2 and the cosine of each angle,
        /// reading slots 0 and 2.
        /// </summary>
        private static double S13(Vector x) => Math.Sin(x[0] - x[2]);
        private static double C13(Vector x) => Math.Cos(x[0] - x[2]);
        private static double C1(Vector x)  => Math.Cos(x[0]);
        private static double C3(Vector x)  => Math.Cos(x[2]);

        /// <summary>
        /// Writes a FEEDBACK header, then one text line per matrix row with each value followed by
        /// four spaces. File.WriteAllText replaces any existing file at path, and the numbers use
        /// the current culture's default formatting.
        /// </summary>
        private static void OutputFeedback(string path, Matrix feedback)
        {
            var text = new StringBuilder();
            text.Append($"FEEDBACK{Environment.NewLine}");
            for (int i = 0; i < feedback.Dimension1; ++i)
            {
                for (int j = 0; j < feedback.Dimension2; ++j)
                    text.Append($"{feedback[i, j]}    ");

                text.Append(Environment.NewLine);
            }

            File.WriteAllText(path, text.ToString());
        }

        /// <summary>
        /// Writes an INPUT header followed by one vector element per text line, replacing any
        /// existing file.
        /// </summary>
        private static void OutputInput(string path, Vector input)
        {
            var text = new StringBuilder();
            text.Append($"INPUT{Environment.NewLine}");
            for (int i = 0; i < input.Dimension1; ++i)
                text.AppendFormat($"{input[i]}{Environment.NewLine}");

            File.WriteAllText(path, text.ToString());
        }

        /// <summary>
        /// Van der Pol oscillator with time step 0.1 and 81 points, solved with derivative tables
        /// and then with increments of 0.1.
        /// </summary>
        public static void VanDerPol()
        {
            Console.WriteLine("Begin \"Van der Pol\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m0", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x0" },
                    new OutputConfig { outputType = OutputType.State, index = 1, title = "x1" }
                };

            var init = new Vector(2) { [0] = 0.0, [1] = 0.0 };
            var X_0 = new Vector(1) { [0] = 0.0 };
            var R_transposed = new Matrix(2, 2) { [0, 0] = 1.0, [1, 1] = 1.0 };
            var x_d = new Matrix(1, 1) { [0, 0] = 1.0 };
            var Z = new Vector(2) { [0] = 1.0, [1] = 0.0 };

            var deltaT = 0.1;
            int N = 81;
            // mu is an int, but every use multiplies it with a double, so the arithmetic is done
            // in double.
            int mu = 1;

            CalcDelegate[] A =
            {
                (k, deltaT, m, x) => x[1],
                (k, deltaT, m, x) => mu * (1 - Sq(x[0])) * x[1] - x[0] + m[0]
            };

            // Row 1 differentiates mu*(1 - x0²)*x1 - x0 + m0: by x0 into -(2*mu*x0*x1 + 1), by x1
            // into mu*(1 - x0²).
            CalcDelegate[,] A_x =
            {
                { (k, deltaT, m, x) => 0.0, (k, deltaT, m, x) => 1.0 },
                { (k, deltaT, m, x) => -(2 * mu * x[0] * x[1] + 1.0), (k, deltaT, m, x) => mu * (1.0 - Sq(x[0])) }
            };

            CalcDelegate[,] A_m =
            {
                { (k, deltaT, m, x) => 0.0 },
                { (k, deltaT, m, x) => 1.0 }
            };


            var ans = Create(A, A_x, A_m, R_transposed, x_d, init, X_0, Z, deltaT, N, null)
                       !.RunOptimization();

            (ans.Output2Csv("VanDerPol_ExactGrads", outputConfigs, null, null) as INonLinearQ)
               .OutputExecutionDetails(true);

            var deltaX = 0.1;

            ans = Create(A, new Vector(1, deltaX), new Vector(2, deltaX), R_transposed, x_d, init, X_0, Z, deltaT, N, null)
                       !.RunOptimization();

            (ans.Output2Csv("VanDerPol_NumGrads", outputConfigs, null, null) as INonLinearQ)
               .OutputExecutionDetails(false);

            Console.WriteLine($"End \"Van der Pol\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Transposing a 2x5 matrix twice must give back the original; the result depends on Matrix
        /// ==.
        /// </summary>
        public static bool TransposeMatrixTest()
        {
            var A = new Matrix(2, 5)
            {
                [0, 0] = 1.0, [0, 1] = 2.0, [0, 2] = 3.0, [0, 3] = 4.0, [0, 4] = 5.0, 
                [1, 0] = 6.0, [1, 1] = 7.0, [1, 2] = 8.0, [1, 3] = 9.0, [1, 4] = 10.0
            };

            return A.T.T == A;
        }

        /// <summary>
        /// The determinant of A is 3*(0*1 - (-2)*1) + 2*(2*1 - 0*0) = 10. A is therefore
        /// invertible, and Inv times A must equal the 3x3 unit matrix.
        /// </summary>
        public static bool InverseMatrixTest()
        {
            var A = new Matrix(3, 3) 
            { 
                [0, 0] = 3.0, [0, 1] = 0.0, [0, 2] = 2.0,
                [1, 0] = 2.0, [1, 1] = 0.0, [1, 2] = -2.0,
                [2, 0] = 0.0, [2, 1] = 1.0, [2, 2] = 1.0
            };

            // The == operator of Matrix compares elements within a small tolerance, so the
            // rounding of Inv does not make the test fail.
            return A.Inv * A == Matrix.UnitMatrix(A.Dimension1);
        }

        /// <summary>
        /// Integrates a scalar equation with a known exact solution and writes the Simulate
        /// approximation and the exact values to separate CSV files.
        /// </summary>
        public static void Test1()
        {
            Console.WriteLine($"Begin \"{nameof(Test1)}\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x" }
                };

            var dt = 0.1;
            // 5 / 0.1 gives 50, so there are 51 points, covering t = dt*(i + 10) from 1.0 to 6.0.
            var N = (int)(5 / dt) + 1;

            // Uses the local dt of 0.1, not the deltaT argument. Differentiating x³ = 3t² with t =
            // dt*(k + 10) gives 3x²·dx/dt = 6t, so dx/dt = 2t/x², which is what this returns.
            CalcDelegate[] dm =
            {
                (k, deltaT, m, x) => 2 * (k+10) * dt / Sq(x[0])
            };

            var dimM = dm.Length;
            var dimX = 1;

            var x_0 = new Vector(dimM);

            // Exact value at t = 1: (3*1²)^(1/3) ≈ 1.44225.
            x_0[0] = 1.44225;

            // m_argFunXVector holds t² per step and goes to Create as the control list; exact_x
            // holds (3*t²)^(1/3) for comparison.
            List<Vector> m_argFunXVector = new List<Vector>();
            List<Vector> exact_x = new List<Vector>();

            for (int i = 0; i < N; i++)
            {
                var x = new Vector(dimX);
                x[0] = Sq(dt * (i + 10));
                m_argFunXVector.Add(x);

                var dummy = new Vector(dimM);
                dummy[0] = Math.Pow(3 * x[0], 1.0 / 3.0);

                exact_x.Add(dummy);
            }

            var diffEq = Create(dm, m_argFunXVector, x_0, dt);

            diffEq!.Simulate($"{nameof(Test1)}_Integration_Approx", outputConfigs, m_argFunXVector);
            diffEq.Output2Csv($"{nameof(Test1)}_Integration_Exact", outputConfigs, m_argFunXVector, exact_x);

            Console.WriteLine($"End \"{nameof(Test1)}\"{Environment.NewLine}{Environment.NewLine}");
        }

        /// <summary>
        /// Scalar linear problem with A left zero and B equal to one, so the state's rate equals
        /// the control. The optimized trajectory is written next to the analytic one.
        /// </summary>
        public static void Test2()
        {
            Console.WriteLine($"Begin \"{nameof(Test2)}\"");

            var outputConfigs = new List<OutputConfig>
                {
                    new OutputConfig { outputType = OutputType.Control, index = 0, title = "m", scaleFactor = 1.0 },
                    new OutputConfig { outputType = OutputType.State, index = 0, title = "x" }
                };

            var deltaT = dt;
            var N = 101;

            var dimM = 1;
            var dimX = 1;

            var A = new Matrix(dimX, dimX) {  };
            var B = new Matrix(dimX, dimM) { [0,0] = 1.0 };

            var m_0 = new Vector(dimX) { };
            var x_0 = new Vector(dimM) { };

            var R_transposed = new Matrix(dimX, dimX) { [0, 0] = 1.0 };
            var x_d = new Matrix(dimM, dimM) { [0, 0] = 1.0 };
            var Z = new Vector(dimX, 1.0);

            var linSys = Create(A, B, R_transposed, x_d, m_0, x_0, Z, deltaT, N)
                                !.RunOptimization()
                                .Output2Csv($"{nameof(Test2)}_OptimalTrajectory_Approx", outputConfigs, null, null);

            List<Vector> optimalM = new List<Vector>();
            List<Vector> exactX = new List<Vector>();

            // constant = -tanh(1) ≈ -0.7616. With x = c*cosh t + sinh t, the derivative is c*sinh
            // t + cosh t, the listed control, so the pair satisfies the dynamics. At t = 1, x is 0
            // and the control is 1/cosh(1) ≈ 0.648.
            var constant = -Sinh(1) / Cosh(1);

            // 101 points spaced 0.01 apart cover t from 0 to 1.
            for (int i = 0; i < N; i++)
            {
                var t = i * deltaT;

                exactX.Add(new Vector(dimX) { [0] = constant * Cosh(t) + Sinh(t) });

                optimalM.Add(new Vector(dimX) { [0] = constant * Sinh(t) + Cosh(t) });
            }

            // Writes the already-optimized linSys again, this time given the analytic lists as the
            // two extra arguments.
            linSys!.Output2Csv($"{nameof(Test2)}_OptimalTrajectory_Exact", outputConfigs, exactX, optimalM);

            Console.WriteLine($"End \"{nameof(Test2)}\"{Environment.NewLine}{Environment.NewLine}");
        }
    }
}
