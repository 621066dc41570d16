using System;
using System.Collections.Generic;
using IL.MatrixCalc;
using static System.Math;

namespace IL.SQ
{
    /// <summary>
    /// Iterative nonlinear solver: each pass relinearises around the current trajectory and solves
    /// the linear problem for corrections.
    /// </summary>
    internal class NonLinear :
  Tracking, INonLinearQ
    {
        #region Constants

        const double DEFAULT_RELATIVE_COST_DIFF_IN_PERCENT = 1.0; // 1%
        const int DEFAULT_ITERATIONS_NUMBER = 100;

        #endregion

        private Vector incM;
        private Vector incX;
        private bool isGradientDelegate;

        #region Delagates

        /// <summary>
        /// is an array of functions, their dimension 
        /// must be equal to dimensionX;
        /// functions must calculate the left part of following equation:
        /// h = dx(t) / dt - f(x(t), m(t)) = 0; 
        /// size of h = dimensionH = dimensionX
        /// </summary>
        public CalcDelegate[] Functions { get; }
        /// <summary>
        /// is a matrix of partial derivatives related to "state", 
        /// where each element n (n < dimensionX) is a partial derivative 
        /// of the n-th function from "Functions" in respect to i-th state variable (i < dimensionX)
        /// </summary>
        public CalcDelegate[,] GradientsForState { get; }
        /// <summary>
        /// is a matrix of partial derivatives related to "Control", 
        /// where each element n (n < dimensionX) is a partial derivative 
        /// of the n-th function from "Functions" in respect to i-th control variable (i < dimensionM)
        /// </summary>
        public CalcDelegate[,] GradientsForControl { get; }

        #endregion

        #region Accessors

        /// <summary>
        /// Relative difference between previous and current cost;
        /// Is calculated after optimization done
        /// </summary>
        public double RelativeCostDifferenceInPerCent { get; private set; }
        /// <summary>
        /// Number optimization iterations; 
        /// Is calculated after optimization done
        /// </summary>
        public int NumOfIterations { get; private set; }

        #endregion

        #region Constructors

        //*******************************************************************
        // Constructors for variable matrices Q, Z and vectors r, u:
        public NonLinear(CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
                Matrix Q, Matrix Z, Vector r, Vector u, List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
                        double dt, ConditionToStopDelegate dlgtConditionToStop)
        : this(functions, gradientsA, gradientsB,
        SQ.CreateList(Q, lstXInitTrajectory.Count), SQ.CreateList(Z, lstXInitTrajectory.Count),
            SQ.CreateList(r, lstXInitTrajectory.Count), SQ.CreateList(u, lstXInitTrajectory.Count),
               lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop)
        { }
        public NonLinear(CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
                List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU, List<Vector> lstMInitTrajectory,
                        List<Vector> lstXInitTrajectory, double dt, ConditionToStopDelegate dlgtConditionToStop)
                : this(functions, lstQ, lstZ, lstR, lstU, lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop)
        { GradientsForState = gradientsA; GradientsForControl = gradientsB; isGradientDelegate = true; }

        //*******************************************************************
        // Constructors for partial derivative's functions:
        public NonLinear(CalcDelegate[] functions, Vector incM, Vector incX, Matrix Q, Matrix Z, Vector r, Vector u,
                List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory, double dt, ConditionToStopDelegate dlgtConditionToStop)
            : this(functions, incM, incX,
               SQ.CreateList(Q, lstXInitTrajectory.Count), SQ.CreateList(Z, lstXInitTrajectory.Count),
                  SQ.CreateList(r, lstXInitTrajectory.Count), SQ.CreateList(u, lstXInitTrajectory.Count),
                     lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop)
        { }
        public NonLinear(CalcDelegate[] functions, Vector incM, Vector incX,
                List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU,
                List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
                        double dt, ConditionToStopDelegate dlgtConditionToStop)
                : this(functions, lstQ, lstZ, lstR, lstU, lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop)
        { this.incM = incM; this.incX = incX; isGradientDelegate = false; }

        /// <summary>
        /// Default stop: relative cost change of at most 1% or more than 100 iterations.
        /// </summary>
        private ConditionToStopDelegate dlgtConditionToStop = new ConditionToStopDelegate(ConditionToStopDefault);

        /// <summary>
        /// Main Constructor (all constructors use it internally)
        /// </summary>
        /// <param name="dlgtConditionToStop">
        /// Is a delegate for determining optimization terms
        /// If null - use DefaultConditionToStopRoutine ( relative cost difference <= 1.0% or iterations > 100) 
        /// </param>
        public NonLinear(CalcDelegate[] functions, List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU, 
                List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory, double dt, ConditionToStopDelegate dlgtConditionToStop)
        : base(lstQ, lstZ, lstR, lstU, lstXInitTrajectory[0], dt)
        {
            Functions = functions;
            if (dlgtConditionToStop != null) this.dlgtConditionToStop = dlgtConditionToStop;
            // The caller's lists are used directly and are overwritten by each run; their count
            // sets the horizon.
            control = lstMInitTrajectory;
            state = lstXInitTrajectory;
            xInit = state[0];
        }
        /// <summary>
        /// This constructor created for testing only;
        /// if used (with functions equal to null) an exception will be thrown.
        /// </summary>
        public NonLinear(CalcDelegate[] functions, Vector u, List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory, double dt)
                : this(functions, (CalcDelegate[,])null, null, null, null, null, u, lstMInitTrajectory, lstXInitTrajectory, dt, null) { }

        #endregion

        public override IBase RunOptimization()
        {
            // Both costs start at zero, so the default condition first computes 0/0 (NaN), which
            // compares false and lets the first pass run.
            var currCost = 0.0;
            var prevCost = 0.0;
            while (!dlgtConditionToStop(currCost, prevCost, iteration))
            {
                RunInverseAndDirect();
                prevCost = currCost;
                currCost = CalculateCost();
                iteration++;
            }
            // Gives infinity or NaN when the previous cost is zero.
            RelativeCostDifferenceInPerCent = Abs(currCost - prevCost) / prevCost * 100.0;
            Cost = currCost;
            // iteration is incremented after each pass and starts at 1, so passes equal iteration
            // minus 1.
            NumOfIterations = iteration - 1;
            return this;
        }

        protected override void GetDiscreteMatricesAtThisStep(int k, out Matrix F, out Matrix H)
        {
            //***********************************************************
            //***** Obtain F matrix using matrix of partial derivatives *
            Matrix A = new Matrix(dimensionX, dimensionX);
            for (int i = 0; i < dimensionX; i++)
                for (int j = 0; j < dimensionX; j++)
                {
                    // Jacobians are evaluated at the current control and state of step k, so each
                    // pass linearises around the latest trajectory.
                    if (isGradientDelegate) A[i, j] = GradientsForState[i, j](k, dt, control[k], state[k]);
                    else
                    {
                        Vector inc = new Vector(dimensionX);
                        inc[j] = incX[j];
                        // Forward difference: with incX[j] = 0.01, A[i,j] = (f_i(x + 0.01 e_j) -
                        // f_i(x)) / 0.01; a zero increment divides by zero.
                        A[i, j] = (Functions[i](k, dt, control[k], (state[k] + inc).ToVector) - Functions[i](k, dt, control[k], state[k])) / incX[j];
                    }
                }
            //***********************************************************
            //***** Obtain H matrix using matrix of partial derivatives *
            Matrix B = new Matrix(dimensionX, dimensionM);
            for (int i = 0; i < dimensionX; i++)
                for (int j = 0; j < dimensionM; j++)
                {
                    if (isGradientDelegate) B[i, j] = GradientsForControl[i, j](k, dt, control[k], state[k]);
                    else
                    {
                        Vector inc = new Vector(dimensionM);
                        inc[j] = incM[j];
                        // Same forward difference over control component j with step incM[j].
                        B[i, j] = (Functions[i](k, dt, (control[k] + inc).ToVector, state[k]) - Functions[i](k, dt, control[k], state[k])) / incM[j];
                    }
                }
            //***********************************************************
            //***** Both F and H are calculated on-line *****************
            Matrix.ObtainDiscreteMatrices(A, B, dt, out F, out H);
        }
        /// <summary>
        /// Targets are given as deviations from the current trajectory, since the linear problem
        /// solves for increments.
        /// </summary>
        protected override Vector GetDesirableStateAtThisStep(int k)
        { return (DesirableState(k) - state[k]).ToVector; }
        protected override Vector GetDesirableControlAtThisStep(int k)
        { return (DesirableControl(k) - control[k]).ToVector; }
        /// <summary>
        /// Explicit Euler step on the nonlinear functions rather than the linearised F and H.
        /// </summary>
        protected override Vector CalculateStateForNextStep(int k, Vector m, Vector x)
        {
            //*************************************************
            // x(k+1) = f[x(k), m(k)] * dt + x(k);
            Vector d = new Vector(x.Dimension1);
            for (int i = 0; i < x.Dimension1; i++)
                d[i] = Functions[i](k, dt, m, x) * dt + x[i];
            return d;
        }

        private static bool ConditionToStopDefault(double currCost, double prevCost, int iteration)
        { return Abs(currCost - prevCost) / prevCost * 100.0 <= DEFAULT_RELATIVE_COST_DIFF_IN_PERCENT || iteration > DEFAULT_ITERATIONS_NUMBER; }
    }
}
