/*
 * Factory entry points that choose a concrete model and return it through an interface: Base for a
 * single set of A, B, Q and Z, Tracking for per-step lists, and NonLinear for function delegates.
 * The NonLinear overloads take either gradient delegate arrays or incM/incX vectors. Overloads
 * given xInit and N build the starting control and state trajectories themselves with CreateList
 * and put xInit in the first slot. The other overloads pass the caller's trajectories straight
 * through.
 */
using IL.MatrixCalc;
using System.Collections.Generic;
using System.Linq;

namespace IL.SQ
{
    public static class SQ
    {
        /// <summary>
        /// Without r and u, the desirable state and control are left to Base's shorter constructor.
        /// </summary>
        public static IBaseLQExt Create(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector xInit, double dt, int N)
        {
            return new Base(A, B, Q, Z, xInit, dt, N);
        }
        public static IBaseLQExt Create(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector r, Vector u,  Vector xInit, double dt, int N)
        {
            return new Base(A, B, Q, Z, r, u, xInit, dt, N);
        }

        /// <summary>
        /// Inside Tracking, lstR.Count sets the number of steps, and the other lists are read at
        /// the same step indices k.
        /// </summary>
        public static ITrackingLQ Create(List<Matrix> lstA, List<Matrix> lstB, List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU, Vector xInit, double dt)
        {
            return new Tracking(lstA, lstB, lstQ, lstZ, lstR, lstU, xInit, dt);
        }

        public static INonLinearQ Create(CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            Matrix Q, Matrix Z, Vector r, Vector u, List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory, double dt,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(functions, gradientsA, gradientsB, Q, Z, r, u, lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop);
        }

        public static INonLinearQ Create(CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            Matrix Q, Matrix Z, Vector r, Vector u, Vector xInit, double dt, int N, ConditionToStopDelegate dlgtConditionToStop = null)
        {
            // The starting control is N zero vectors whose length is Dimension1 of u viewed as a
            // Matrix; for example, u of size 2 and N = 3 gives [0,0] three times.
            List<Vector> lstMInit = CreateList<Vector>(new Vector(((Matrix)u).Dimension1, 0), N);
            // The starting state trajectory is N zero vectors sized from r, the desirable state,
            // and CreateList fills every slot with the same zero-vector instance.
            List<Vector> lstXInitTrajectory = CreateList<Vector>(new Vector(((Matrix)r).Dimension1, 0), N);
            // Only slot 0 is replaced with xInit; slots 1 to N-1 still share the one zero vector.
            lstXInitTrajectory[0] = xInit;
            return new NonLinear(functions, gradientsA, gradientsB, Q, Z, r, u, lstMInit, lstXInitTrajectory, dt, dlgtConditionToStop);
        }

        public static INonLinearQ Create(CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory, double dt,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(functions, gradientsA, gradientsB, lstQ, lstZ, lstR, lstU, lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop);
        }

        public static INonLinearQ Create(CalcDelegate[] functions, Vector incM, Vector incX,
            Matrix Q, Matrix Z, Vector r, Vector u, List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory, double dt,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(functions, incM, incX, Q, Z, r, u, lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop);
        }

        public static INonLinearQ Create(CalcDelegate[] functions, Vector incM, Vector incX,
            Matrix Q, Matrix Z, Vector r, Vector u, Vector xInit, double dt, int N, ConditionToStopDelegate dlgtConditionToStop = null)
        {
            // The trajectories are built the same way as in the gradient-based overload above, but
            // NonLinear receives incM and incX instead of gradient delegates.
            List<Vector> lstMInit = CreateList<Vector>(new Vector(((Matrix)u).Dimension1, 0), N);
            List<Vector> lstXInitTrajectory = CreateList<Vector>(new Vector(((Matrix)r).Dimension1, 0), N);
            lstXInitTrajectory[0] = xInit;
            return new NonLinear(functions, incM, incX, Q, Z, r, u, lstMInit, lstXInitTrajectory, dt, dlgtConditionToStop);
        }


        public static INonLinearQ Create(CalcDelegate[] functions, Vector incM, Vector incX,
            List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU, 
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory, double dt,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(functions, incM, incX, lstQ, lstZ, lstR, lstU, lstMInitTrajectory, lstXInitTrajectory, dt, dlgtConditionToStop);
        }

      
        public static IBase Create(CalcDelegate[] functions, List<Vector> input, Vector xInit, double dt)
        {
            // Each state vector has one entry per function, and the trajectory has one state per
            // given control; for example, 3 functions and 50 controls give 50 three-element zero
            // vectors before xInit goes into slot 0.
            List<Vector> lstXInitTrajectory = CreateList<Vector>(new Vector(functions.Length, 0), input.Count);
            lstXInitTrajectory[0] = xInit;
            // input[0] is passed alongside the whole input list, and the result is typed only as
            // IBase, so callers reach simulation and output but not the optimization members.
            return new NonLinear(functions, input[0], input, lstXInitTrajectory, dt);
        }

        /// <summary>
        /// Returns n references to the same object t rather than copies, which is why T must be a
        /// class; an n of zero or less leaves the loop unentered and returns an empty list.
        /// </summary>
        public static List<T> CreateList<T>(T t, int n) where T : class
        {
            List<T> ret = new List<T>();
            for (int i = 0; i < n; i++)
            {
                ret.Add(t);
            }
            return ret;
        }

    }
}
