/*
 * Solves a discrete linear-quadratic tracking problem. The constructor turns the continuous
 * matrices A and B into discrete F and H for step dt. RunOptimization first runs a backward pass,
 * which builds a feedback matrix L and an input vector c for each step from a recursion on P and
 * v. It then runs a forward pass from xInit that applies m = c - L·x and records control and state
 * for each step. CalculateCost sums the weighted quadratic deviations. Simulate and Output2Csv
 * replay the stored or a given control and can write the trajectory to CSV.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IL.MatrixCalc;

namespace IL.SQ
{
    /// <summary>
    /// The protected virtual per-step getters let subclasses give different matrices, targets and
    /// dynamics at each step, while the inverse/direct pipeline stays the same.
    /// </summary>
    internal class Base :
            IBaseLQExt
    {
        // Linear System  *********************************************************************************
        protected double dt;                // time step
        protected int N;                    // number of steps
        protected Matrix A, B, Q, Z;        // linear system and weights matrices
        protected Vector r, u;              // desirable state and control vectors
        protected List<InputAndFeedback> lstInputAndFeedback;   // input / feedback backward run
        protected int dimensionX, dimensionM;                    // states / control dimensions
        protected Vector xInit;             // initial state; 
        protected List<Vector> control = new List<Vector>();  // control [dimensionM][N] , m(k) = control[k]
        protected List<Vector> state = new List<Vector>();       // states [dimensionX][N] , x(k) = state[k]
        protected int iteration = 1;        // current number of optimization iteration
        /// <summary>
        /// InverseRun passes these fields as out arguments. An override that computes per-step
        /// matrices therefore leaves them holding the matrices of the last step it processed, which
        /// is k = 0.
        /// </summary>
        private Matrix F, H;                // numeric approximation of matrix F(k) and H(k)

        /// <summary>
        /// Prints control and state at each step into console 
        /// </summary>
        public static bool IsTestPrintRequired { get; set; }

        // Accessors:
        public double TimeInterval { get { return dt; } }
        public int NumberOfSteps { get { return N; } }
        public Matrix TransferStateMatrix { get { return A; } }
        public Matrix TransferControlMatrix { get { return B; } }
        public Matrix WeightsStateMatrix { get { return Q; } }
        public Matrix WeightsControlMatrix { get { return Z; } }
        public Vector DesirableStateVector { get { return r; } }
        public Vector DesirableControlVector { get { return u; } }
        /// <summary>
        /// Null until the first InverseRun, which replaces the list. Entries are in reverse step
        /// order: index i holds step N-1-i.
        /// </summary>
        public IList<InputAndFeedback> InputAndFeedback { get { return lstInputAndFeedback; } }
        public Vector InitialState { get { return xInit; } }
        /// <summary>
        /// also the same as NewControl before Run
        /// </summary>
        public IList<Vector> Control { get { return control; } }
        /// <summary>
        /// also the same as NewTrajectory before Run
        /// </summary>
        public IList<Vector> State { get { return state; } }
        /// <summary>
        /// Set by RunOptimization after the inverse and direct passes.
        /// </summary>
        public double Cost { get; protected set; }

        //*****************************************************************
        //*************** Some Properties For Job88 ***********************
        public bool IsConstInputFor1stIteration { get; protected set; }
        /// <summary>
        /// Set only in DirectRun on iteration 1, when the matching flag is true.
        /// </summary>
        public bool IsConstFeedbackFor1stIteration { get; protected set; }
        public Vector ConstInputFor1stIteration { get; protected set; }
        public Matrix ConstFeedbackFor1stIteration { get; protected set; }

        #region Constructor

        public Base(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector xInit, double dt, int N) :
                this(A, B, Q, Z, null, null, xInit, dt, N)
        {
        }

        /// <summary>
        /// A missing r or u becomes a zero vector, so the cost then drives state and control toward
        /// zero. Both "const for first iteration" flags start true here.
        /// </summary>
        public Base(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector r, Vector u, Vector xInit, double dt, int N) :
                this(xInit, B.Dimension2, dt, N)
        {
            this.A = A;
            this.B = B;
            this.Q = Q;
            this.Z = Z;
            this.r = r != null ? r : new Vector(dimensionX);
            this.u = u != null ? u : new Vector(dimensionM);
            //*************** Some Properties For Job88 ***********************
            IsConstInputFor1stIteration = this.IsConstFeedbackFor1stIteration = true;
            //*****************************************************************
            Matrix.ObtainDiscreteMatrices(A, B, dt, out F, out H);
        }

        #endregion

        /// <summary>
        /// Fills control and state with N zero vectors so that indexing by step works before the
        /// first run.
        /// </summary>
        public Base(Vector xInit, int uDimension, double dt, int N)
        {
            this.dt = dt;
            this.N = N;
            this.xInit = xInit;
            dimensionX = xInit.Dimension1;
            dimensionM = uDimension;
            // Fills control and state with N zero vectors. InverseRun reads State[k] and
            // control[k] before any direct pass has written them.
            for (int k = 0; k < N; k++)
            {
                control.Add(new Vector(dimensionM));
                state.Add(new Vector(dimensionX));
            }
        }

        #region Run Optimization Methods

        //*******************************************
        // Run Optimization Methods:
        //*******************************************
        protected void RunInverseAndDirect() { InverseRun(); DirectRun(); }

        /// <summary>
        /// Inverse run calculates control, feedback, etc. at each step
        /// </summary>
        private void InverseRun()
        {
            TestPrint("Inverse Run ***************************************");
            // P and v start at zero, so step N-1 has no cost carried back from later steps.
            Matrix P = new Matrix(dimensionX, dimensionX);
            Vector v = new Vector(dimensionX);
            // Entries are appended from k = N-1 down to 0. DirectRun reverses the index to match
            // them to steps.
            lstInputAndFeedback = new List<InputAndFeedback>();
            // inverse run over all steps
            for (int k = N - 1; k >= 0; k--)
            {
                TestPrint(string.Format("k = {0}", k));
                try
                {
                    Vector rk = GetDesirableStateAtThisStep(k);
                    Vector uk = GetDesirableControlAtThisStep(k);
                    Matrix Qk = GetWeightsStateMatrixAtThisStep(k);
                    Matrix Zk = GetWeightsControlMatrixAtThisStep(k);
                    GetDiscreteMatricesAtThisStep(k, out F, out H);
                    TestPrint("F", F);
                    TestPrint("H", H);
                    Matrix QP = Qk + P; TestPrint("Q + P", QP);
                    // W is the inverse of Hᵀ(Q+P)H + Z. A singular matrix makes the step fail, and
                    // the failure is reported by the wrapper below with k.
                    Matrix W = (H.T * QP * H + Zk).Inv; TestPrint("W_1", W);
                    Matrix w1 = Qk * rk + v;
                    Matrix w2 = W * (H.T * w1 + Zk * uk);
                    Matrix matrixFeedback = W * H.T * QP * F;
                    // The current control and L·x of the stored trajectory are added in. In the
                    // direct pass, m = c - L·x then gives w2 + m_old + L·(x_old - x). When the new
                    // state equals the stored one, this is the correction w2 added to the old
                    // control.
                    Vector inputVector = (w2 + GetCurrentControlAtThisStep(k) + matrixFeedback * State[k]).ToVector;
                    lstInputAndFeedback.Add(new InputAndFeedback(inputVector, matrixFeedback));
                    TestPrint("inputVector", inputVector); TestPrint("matrixFeedback", matrixFeedback);
                    // Exit inverse run on 0-th step
                    if (k <= 0) break;
                    // E is the closed-loop transition F - H·L. It carries the quadratic term P and
                    // the linear term v one step back.
                    Matrix E = F - H * matrixFeedback; TestPrint("E", E);
                    P = E.T * QP * E + matrixFeedback.T * Zk * matrixFeedback;
                    TestPrint("E.T * QP * E", E.T * QP * E);
                    TestPrint("matrixFeedback.T", matrixFeedback.T);
                    TestPrint("matrixFeedback.T * Z * matrixFeedback", matrixFeedback.T * Zk * matrixFeedback);
                    // Back-propagates the linear term from the tracking residual w1, the state
                    // effect of w2, and the control deviation w2 - uk.
                    v = ((w1.T - (H * w2).T * QP) * E + (w2 - uk).T * Zk * matrixFeedback).T.ToVector;
                    TestPrint("P", P); TestPrint("v", v);
                }
                catch (Exception exc)
                {
                    // Wraps any failure with the step index and keeps the original as the inner
                    // exception.
                    throw new Exception($"Exception in InverseRun, k = {k}", exc);
                }
            }
        }

        /// <summary>
        /// Direct run calculates control and state at each step
        /// </summary>
        private void DirectRun()
        {
            TestPrint("Direct Run ***************************************");
            // The direct pass always starts from xInit, whatever state[0] holds.
            Vector x = xInit; // direct run begins at initial state
            for (int k = 0; k < N; k++)
            {
                TestPrint($"k = {k} .........................................");
                // The state is stored before the control is computed, so state[k] is the state
                // that control[k] acts on.
                SetStateAtThisStep(k, x);
                // must get input and feedback in backward order
                int kk = N - k - 1;
                Vector c = lstInputAndFeedback[kk].Input;
                Matrix L = lstInputAndFeedback[kk].Feedback;
                // On iteration 1, when the flags are set, entry N-2 (step 1) replaces c and L at
                // every step. The Const… properties record it. Base itself never increments
                // iteration; only a subclass that does so moves past this branch.
                if (iteration == 1)
                {
                    kk = N - 2;
                    if (IsConstInputFor1stIteration)
                        ConstInputFor1stIteration = c = lstInputAndFeedback[kk].Input;
                    if (IsConstFeedbackFor1stIteration)
                        ConstFeedbackFor1stIteration = L = lstInputAndFeedback[kk].Feedback;
                }
                TestPrint($"k = {k}");
                Vector m = (c - L * x).ToVector;
                TestPrint("x", x);
                TestPrint("c", c);
                TestPrint("L", L);
                // Prints the control left by the previous run, before it is overwritten.
                TestPrint("m", GetCurrentControlAtThisStep(k));
                SetControlAtThisStep(k, m);
                // The next state goes through the virtual step, so subclasses can use their own
                // dynamics.
                x = CalculateStateForNextStep(k, m, x);
                TestPrint("m", m);
                TestPrint("x", x);
            }
        }

        //*******************************************
        // Inner Cost Methods:
        //*******************************************
        protected double CalculateCost()
        {
            double cost = 0.0;
            // Sums N-1 terms. Control at step k is paired with the state at step k+1 and with Q
            // and Z of step k; the last control has no cost term.
            // Targets are taken as given, since NonLinear's GetDesirable...AtThisStep return them
            // as deviations from the current trajectory.
            ITrackingData data = this as ITrackingData;
            // Example with N = 3: k = 0 pairs m0 with x1, and k = 1 pairs m1 with x2. Control m2
            // is not costed.
            for (int k = 0; k < N - 1; k++)
            {
                Vector rk = data != null ? data.DesirableState(k + 1) : r;
                Vector uk = data != null ? data.DesirableControl(k) : u;
                Matrix Qk = GetWeightsStateMatrixAtThisStep(k);
                Matrix Zk = GetWeightsControlMatrixAtThisStep(k);
                Vector x = GetCurrentStateAtThisStep(k + 1);
                Vector m = GetCurrentControlAtThisStep(k);
                Matrix w1 = rk - x;
                Matrix w2 = uk - m;
                // Both terms are 1×1 products, so each step adds one scalar to the cost.
                Matrix rs = w1.T * Qk * w1 + w2.T * Zk * w2;
                cost += rs;
            }
            return cost;
        }

        //*******************************************
        // Run Optimization Method:
        //*******************************************
        public virtual IBase RunOptimization()
        { RunInverseAndDirect(); Cost = CalculateCost(); return this; }

        //*******************************************
        // Some Overridable Methods:
        //*******************************************

        protected virtual void GetDiscreteMatricesAtThisStep(int k, out Matrix F, out Matrix H)
        { F = this.F; H = this.H; }

        /// <summary>
        /// These defaults return the same object at every step. Overrides can supply per-step
        /// targets or weights.
        /// </summary>
        protected virtual Vector GetDesirableStateAtThisStep(int k)
        { return r; }
        protected virtual Vector GetDesirableControlAtThisStep(int k)
        { return u; }
        protected virtual Matrix GetWeightsStateMatrixAtThisStep(int k)
        { return Q; }
        protected virtual Matrix GetWeightsControlMatrixAtThisStep(int k)
        { return Z; }

        //*******************************************
        // Control and State Methods:
        //*******************************************

        protected Vector GetCurrentStateAtThisStep(int k) { return state[k]; }
        protected Vector GetCurrentControlAtThisStep(int k) { return control[k]; }
        protected void SetControlAtThisStep(int k, Vector m) { control[k] = m; }
        protected void SetStateAtThisStep(int k, Vector x) { state[k] = x; }
        /// <summary>
        /// Advances one step as x(k+1) = F(k)x(k) + H(k)m(k), using the matrices from the virtual
        /// getter. In Base those are the fixed F and H.
        /// </summary>
        protected virtual Vector CalculateStateForNextStep(int k, Vector m, Vector x)
        {
            //*************************************************
            // x(k+1) = F(k)x(k) + H(k)m(k)

            GetDiscreteMatricesAtThisStep(k, out Matrix c, out Matrix d);
            return (c * x + d * m).ToVector;
        }

        #endregion

        #region Output

        /// <summary>
        /// Check if optimization works 
        /// Produces arrays of control and state vectors
        /// by formulae u[i+1] = L[i] x[i] + m[i]
        /// x[i+1] = E[i] x[i] + F[i] u[i]
        /// </summary>
        /// <param name="path">specifies path to store output function;</param>
        public IList<Vector> Simulate(string path, IList<OutputConfig> lstOutputConfig = null, IList<Vector> ctrl = null)
        {
            // Replays the dynamics into local lists and does not change the state or control
            // fields. A given ctrl must have at least N entries.
            List<Vector> lstControl = new List<Vector>(), lstState = new List<Vector>();

            Vector x = xInit;
            for (int k = 0; k < N; k++)
            {
                lstState.Add(x);
                // A supplied ctrl overrides the stored control. This allows an externally chosen
                // control sequence to be tested.
                Vector m = ctrl != null ? ctrl[k] : GetCurrentControlAtThisStep(k);
                lstControl.Add(m);
                x = CalculateStateForNextStep(k, m, x);
            }
            // The CSV is written only when a path is given. The states are returned either way.
            if (!string.IsNullOrEmpty(path))
            {
                Output2Csv(path, lstOutputConfig, lstControl, lstState);
            }

            return lstState;
        }
        /// <summary>
        /// Finds the first config with the given type and index. The defaults (Time, -1) select the
        /// config for the time column.
        /// </summary>
        private static OutputConfig GetConfig(IList<OutputConfig> lstOutputConfig, OutputType outputType = OutputType.Time, int index = -1)
        {
            OutputConfig config = null;
            if (lstOutputConfig != null && lstOutputConfig.Count > 0)
            {
                try
                {
                    // First throws when nothing matches. The empty catch turns that into a null
                    // config.
                    config =
                        lstOutputConfig
                            .Where(c => c.outputType == outputType
                                                && c.index == index).First();
                }
                catch { }
            }
            return config;
        }

        private string GetFormattedValue(double val, OutputConfig config)
        {
            // Without a config the value is written unscaled in the default format; the invariant
            // culture keeps the decimal point apart from the column commas.
            string s = val.ToString(CultureInfo.InvariantCulture);
            if (config != null)
            {
                // The value is scaled before it is formatted. For example, scaleFactor 1000 with
                // format "F1" turns 0.0025 into "2.5".
                val *= config.scaleFactor;
                s = val.ToString(config.format, CultureInfo.InvariantCulture);
            }
            return s;
        }

        public IBase Output2Csv(string path, IList<OutputConfig> lstOutputConfig = null, IList<Vector> lstm = null, IList<Vector> lstx = null)
        {
            // ".csv" is always appended, so the path is given without an extension.
            path += $@".csv";

            OutputConfig config = GetConfig(lstOutputConfig);
            // Header layout: the time title, then one column per control (m0, m1, …), then one per
            // state (x0, x1, …), unless configs give titles.
            StringBuilder sb = new StringBuilder(config != null ? config.title : "Time");
            for (int i = 0; i < dimensionM; i++)
            {
                OutputConfig controlConfig = GetConfig(lstOutputConfig, OutputType.Control, i);
                string tit = controlConfig != null ? controlConfig.title : $@"m{i}";
                sb.Append($@",{tit}");
            }
            for (int j = 0; j < dimensionX; j++)
            {
                OutputConfig stateConfig = GetConfig(lstOutputConfig, OutputType.State, j);
                string tit = stateConfig != null ? stateConfig.title : $@"x{j}";
                sb.Append($@",{tit}");
            }
            sb.Append(Environment.NewLine);

            for (int i = 0; i < N; i++)
            {
                // The time column for row i is i·dt. For example, with dt = 0.1, row 3 shows 0.3
                // before scaling.
                sb.Append(GetFormattedValue(i * dt, config));
                // The supplied lists, when given, take the place of the stored trajectory and must
                // have at least N entries.
                Vector m = lstm != null ? lstm[i] : GetCurrentControlAtThisStep(i);
                Vector x = lstx != null ? lstx[i] : GetCurrentStateAtThisStep(i);
                for (int k = 0; k < dimensionM; k++)
                    sb.Append(@"," + GetFormattedValue(m[k], GetConfig(lstOutputConfig, OutputType.Control, k)));
                for (int j = 0; j < dimensionX; j++)
                    sb.Append(@"," + GetFormattedValue(x[j], GetConfig(lstOutputConfig, OutputType.State, j)));
                sb.Append(Environment.NewLine);

                // The file is rewritten on each row with the whole buffer. After the loop it holds
                // the header and all N rows.
                File.WriteAllText(path, sb.ToString());
            }
            return this;
        }

        //*******************************************
        // Print Method:
        //*******************************************
        /// <summary>
        /// Prints title and value to the screen
        /// IsPrint must be true AND IsTestPrintRequired property must equal true 
        /// </summary>
        public static void TestPrint(string title, Object ob = null, bool isPrint = true)
        { if (IsTestPrintRequired & isPrint) Console.WriteLine($@"{title}{ob}"); }

        #endregion
    }
}
