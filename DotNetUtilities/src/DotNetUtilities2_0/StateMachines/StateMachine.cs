using System.Diagnostics;

namespace DotNetUtilities2_0.StateMachines {
  /// <summary>
  /// basic code for state machines
  /// </summary>
  public class StateMachine {
    /// <summary>
    /// contains the actual state
    /// </summary>
    public int State {
      get;
      protected set;
    }

    /// <summary>
    /// used for saving an addtional state, e.g. for states vor multiple error steps
    /// </summary>
    public int StateSaved1 {
      get;
      set;
    }

    /// <summary>
    /// get flag that tells if the state machine is running (state greater than 0, "active") or not ("idle")
    /// </summary>
    /// <returns>bool</returns>
    public bool IsActive {
      get {
        return State > 0;
      }
    }

    /// <summary>
    /// increase state by 1
    /// </summary>
    public void IncOne() {
      State = State + 1;
    }

    /// <summary>
    /// increase state by 2
    /// </summary>
    public void IncTwo() {
      State = State + 2;
    }

    /// <summary>
    /// increase state by 1
    /// </summary>
    public void Inc() {
      State = State + 1;
    }

    /// <summary>
    /// increase state by specified value
    /// </summary>
    public void Inc(int Add) {
      State = State + Add;
    }


    /// <summary>
    /// clears state
    /// </summary>
    public void Zero() {
      State = 0;
    }

    /// <summary>
    /// sets the state to a specified value
    /// </summary>
    public void Set(int Value) {
      State = Value;
    }

    /// <summary>
    /// sets the state to a specified value, and the additional state
    /// </summary>
    public void Set(int Value, int Saved1) {
      State = Value;
      StateSaved1 = Saved1;
    }

  }

  /// <summary>
  /// functions for using timers in state machine loops
  /// </summary>
  public class StateMachineTimer {
    Stopwatch stopWatch;

    public StateMachineTimer() {
      stopWatch = Stopwatch.StartNew();
    }

    /// <summary>
    /// Creating the timer also advances the machine one step, so a state can start its timeout and
    /// move to the waiting state in one call.
    /// </summary>
    public StateMachineTimer(StateMachine State) : this() {
      State.IncOne();
    }

    /// <summary>
    /// checks if the specified time in miliseconds passed by
    /// </summary>
    /// <param name="MilliSeconds">elapsed time in milliseconds that is checked</param>
    /// <returns></returns>
    public bool Elapsed(long MilliSeconds) {
      // Strictly greater: with 100 ms the check turns true only once 101 ms or more have passed.
      return (MilliSeconds < stopWatch.ElapsedMilliseconds);
    }
  }
}
