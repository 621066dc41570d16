/*
 * Time-varying linear-quadratic model that keeps every matrix and target vector in a per-step list
 * and hands each out by step index k. The values are exposed both through the public ITrackingLQ
 * accessors and through overrides of Base's per-step hooks. The public constructor first runs the
 * protected one, which sizes Base from the lists and sets the constant-first-iteration flags, and
 * only then stores the A and B lists.
 */
using IL.MatrixCalc;
using System.Collections.Generic;
using System.Linq;

namespace IL.SQ
{
    internal class Tracking : Base, ITrackingLQ
    {
        /// <summary>
        /// These empty defaults are replaced by the caller's lists in the constructors, and the
        /// caller's list objects are kept rather than copied, so later edits to them show up here.
        /// </summary>
        private List<Matrix> _lstA = new List<Matrix>();
        private List<Matrix> _lstB = new List<Matrix>();
        private List<Matrix> _lstQ = new List<Matrix>();
        private List<Matrix> _lstZ = new List<Matrix>();
        private List<Vector> _lstR = new List<Vector>();
        private List<Vector> _lstU = new List<Vector>();

        public Matrix TransferStateMatrix(int k) { return _lstA[k]; }
        public Matrix TransferControlMatrix(int k) { return _lstB[k]; }
        public Matrix WeightsStateMatrix(int k) { return _lstQ[k]; }
        public Matrix WeightsControlMatrix(int k) { return _lstZ[k]; }
        public Vector DesirableState(int k) { return _lstR[k]; }
        public Vector DesirableControl(int k) { return _lstU[k]; }

        public Tracking(List<Matrix> lstA, List<Matrix> lstB, List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU, Vector xInit, double dt)
            : this(lstQ, lstZ, lstR, lstU, xInit, dt)
        {
            _lstA = lstA;
            _lstB = lstB;
        }

        /// <summary>
        /// Base receives xInit, the control size from Dimension1 of the first desirable control,
        /// dt, and lstR.Count as the number of steps; an empty lstU throws before any field is set.
        /// </summary>
        protected Tracking(List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU, Vector xInit, double dt)
            : base(xInit, ((Matrix)lstU[0]).Dimension1, dt, lstR.Count)
        {
            _lstQ = lstQ;
            _lstZ = lstZ;
            _lstR = lstR;
            _lstU = lstU;
            // Distinct relies on Matrix equality, so a list that repeats one instance counts as
            // constant: lstQ = [Q, Q, Q] with lstZ = [Z, Z, Z] gives true, while an empty list
            // gives a count of 0 and therefore false.
            IsConstFeedbackFor1stIteration = (lstQ.Distinct().Count() == 1) && (lstZ.Distinct().Count() == 1);
            // A constant input also needs every desirable state and every desirable control to be
            // equal, so it can never be true when the feedback flag is false.
            IsConstInputFor1stIteration = IsConstFeedbackFor1stIteration && (lstR.Distinct().Count() == 1) && (lstU.Distinct().Count() == 1);
        }

        protected override void GetDiscreteMatricesAtThisStep(int k, out Matrix F, out Matrix H)
        {
            // F and H are produced by the matrix library from A and B at step k together with the
            // step length dt.
            Matrix.ObtainDiscreteMatrices(_lstA[k], _lstB[k], dt, out F, out H);
        }

        protected override Vector GetDesirableStateAtThisStep(int k)
        {
            return _lstR[k];
        }
        

        protected override Vector GetDesirableControlAtThisStep(int k)
        {
            return _lstU[k];
        }

        protected override Matrix GetWeightsStateMatrixAtThisStep(int k)
        {
            return _lstQ[k];
        }

        protected override Matrix GetWeightsControlMatrixAtThisStep(int k)
        {
            return _lstZ[k];
        }

    }
}
