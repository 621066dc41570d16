using IL.MatrixCalc;
using System.Collections.Generic;

namespace IL.SQ
{
    /// <summary>
    /// k is the step index, m is the control and x is the state at that step. The result is one
    /// scalar component.
    /// </summary>
    public delegate double CalcDelegate(int k, double dt, Vector m, Vector x);
    /// <summary>
    /// Deligate method that retursn false when tothereationprocess should be stopped.
    /// Parameters order: currCost, prevCost, iteration
    /// </summary>
    public delegate bool ConditionToStopDelegate(double currCost, double prevCost, int iteration);

    public interface IBase
    {
        /// <summary>
        /// The system has numberOfSteps+1 states, 1st of them is initial state at time t = 0. 
        /// In addition, the system has numberOfSteps controls, 2nd one corresponds to t = 0 .
        /// The last time of simulation is  t = numOfSteps * dt.
        /// We count time from zero due to the following: x[0] corresponds t = 0, u[0] pushes x[o] to x[1].
        /// So, we count u as from [0], not from [1], just not to fill [0] artificially with a fake zero vector.
        /// </summary>
        int NumberOfSteps { get; }
        double TimeInterval { get; }
        Vector InitialState { get; }
        /// <summary>
        /// Holds NumberOfSteps vectors: Control[k] drives State[k] to State[k+1].
        /// </summary>
        IList<Vector> Control { get; }
        /// <summary>
        /// Holds NumberOfSteps+1 vectors, where State[0] is the initial state.
        /// </summary>
        IList<Vector> State { get; }

        /// <summary>
        /// Simulates the system for the given control.
        /// <para>To access it later via properties State and Control.</para>
        /// </summary>
        IList<Vector> Simulate(string path, IList<OutputConfig> lstOutputConfig = null, IList<Vector> control = null);
        /// <summary>
        /// Outputs control and state data as single .csv file.
        /// The fillowing naming are used: u0, u1,.., ur-1, x0, x1,,,,xp etc.
        /// Here r is the dim of control vector, p -- dim of state vector.
        /// This command data outputs only the stored control vector and the simulated system depending
        /// on this control vector. 
        /// If you want to output an arbitrary control vector, first simulate it bty Simulate(..., control)
        /// </summary>
        IBase Output2Csv(string path, IList<OutputConfig> lstOutputConfig = null,
            IList<Vector> lstm = null, IList<Vector> lstx = null);
    }

    public interface IBaseLQ : IBase
    {
        /// <summary>
        /// One entry per step, produced by the optimisation.
        /// </summary>
        IList<InputAndFeedback> InputAndFeedback { get; }
        /// <summary>
        /// Returns this object through the IBase interface so calls can be chained, for example
        /// with Output2Csv.
        /// </summary>
        IBase RunOptimization();
        /// <summary>
        /// The weighted cost of the system: (state - desirable_state)Q(state - desirable_state) + (control - desirable_control)Z(control - desirable_control);
        /// </summary>
        double Cost { get; }
        /// <summary>
        /// InputAndFeedback are constant for 1st iteration, can be resued to speed up calcs. 
        /// </summary>
        bool IsConstInputFor1stIteration { get; }
        /// <summary>
        /// True when the weights are the same at every step, so the first-iteration feedback can be
        /// computed once and reused.
        /// </summary>
        bool IsConstFeedbackFor1stIteration { get; }
        Vector ConstInputFor1stIteration { get; }
        Matrix ConstFeedbackFor1stIteration { get; }
    }

    public interface IBaseLQExt : IBaseLQ
    {
        Matrix TransferStateMatrix { get; }
        Matrix TransferControlMatrix { get; }
        Matrix WeightsStateMatrix { get; }
        Matrix WeightsControlMatrix { get; }
        Vector DesirableStateVector { get; }
        Vector DesirableControlVector { get; }
    }


    public interface ITrackingData
    {
        Matrix WeightsStateMatrix(int k);
        Matrix WeightsControlMatrix(int k);
        Vector DesirableState(int k);
        Vector DesirableControl(int k);
    }



    public interface ITrackingLQ : IBaseLQ, ITrackingData
    {
        Matrix TransferStateMatrix(int k);
        Matrix TransferControlMatrix(int k);
    }

    public interface INonLinearQ : IBaseLQ, ITrackingData
    {
        /// <summary>
        /// One function per state component, so the array length is the state dimension.
        /// </summary>
        CalcDelegate[] Functions { get; }
        /// <summary>
        /// Entry [i, j] is the derivative of function i with respect to state component j.
        /// </summary>
        CalcDelegate[,] GradientsForState { get; }
        /// <summary>
        /// Entry [i, j] is the derivative of function i with respect to control component j.
        /// </summary>
        CalcDelegate[,] GradientsForControl { get; }
        /// <summary>
        /// The cost change between the last two iterations, as a percentage.
        /// </summary>
        double RelativeCostDifferenceInPerCent { get; }
        int NumOfIterations { get; }
    }

    public enum OutputType
    {
        /// <summary>
        /// Time
        /// </summary>
        Time,
        /// <summary>
        /// Control vector (for scalar control it is a singleton)
        /// </summary>
        Control,
        /// <summary>
        /// State vector
        /// </summary>
        State
    }
}
