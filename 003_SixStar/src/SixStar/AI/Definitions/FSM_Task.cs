using System;

namespace SixStar.AI.Definitions
{
    /// <summary>
    /// Base class for finite state machine (FSM) tasks.
    /// </summary>
    public abstract class FSM_Task
    {
        #region NestedTypes
        [Flags]
        protected enum FSM_Flags
        {
            None = 0,
            /// <summary>
            /// Indicates the task has been started.
            /// </summary>
            HasStarted = 1 << 0,
            /// <summary>
            /// Indicates the task has been ended.
            /// </summary>
            HasEnded = 1 << 1,
            /// <summary>
            /// Indicates the task has been aborted.
            /// </summary>
            IsAborted = 1 << 2,
            /// <summary>
            /// Indicates the task has been requested to terminate.
            /// </summary>
            TerminationRequested = 1 << 3,
            /// <summary>
            /// Indicates the current state restart has been requested.
            /// </summary>
            RestartCurrentState = 1 << 4,
            /// <summary>
            /// Indicates the running state restart has been requested on resume.
            /// </summary>
            RestartStateOnResume = 1 << 5,
            /// <summary>
            /// Indicates the current state needs to be initialized.
            /// </summary>
            CurrentStateNotYetInitialized = 1 << 6,
            /// <summary>
            /// Indicates the task has been requested to skip the pre-process.
            /// </summary>
            SkipPreProcess = 1 << 7,
            /// <summary>
            /// Indicates the task has been requested to skip the post-process.
            /// </summary>
            SkipPostProcess = 1 << 8,
            /// <summary>
            /// Indicates a subtask has been finished.
            /// </summary>
            SubtaskFinished = 1 << 9,
            /// <summary>
            /// Indicates a subtask has been requested to be deleted.
            /// </summary>
            DeleteSubtask = 1 << 10,
            /// <summary>
            /// Indicates the current subtask needs to be kept between transitions.
            /// Default behavior is to delete the current subtask between state transitions.
            /// </summary>
            KeepSubtaskBetweenTransitions = 1 << 11
        }
        protected enum FSM_Event
        {
            OnEnter,
            OnUpdate,
            OnExit
        }
        protected enum FSM_Return
        {
            Continue,
            Quit
        }
        #endregion
        #region Fields
        /// <summary>
        /// Running subtask (optional).
        /// </summary>
        protected FSM_Task Subtask;
        /// <summary>
        /// Next subtask to set running (optional).
        /// </summary>
        protected FSM_Task NextSubtask;
        /// <summary>
        /// Boolean flags of internal operations.
        /// </summary>
        protected FSM_Flags Flags = FSM_Flags.CurrentStateNotYetInitialized;
        //
        private int TimeLastTick = 0; // [ms]
        private int GameTimeLastTick = 0; // [ms]
        #endregion
        #region Properties
        /// <summary>
        /// Provides the default state (initial state) to use for this FSM.
        /// </summary>
        protected abstract int DefaultState { get; }
        /// <summary>
        /// Provides the time the task has been running. [ms]
        /// </summary>
        protected int TimeRunning { get; private set; } = 0;
        /// <summary>
        /// Provides the time the task has been running in its current state. [ms]
        /// </summary>
        protected int TimeInState { get; private set; } = 0;
        /// <summary>
        /// Provides the game time the task has been running. [ms]
        /// </summary>
        protected int GameTimeRunning { get; private set; } = 0;
        /// <summary>
        /// Provides the game time the task has been running in its current state. [ms]
        /// </summary>
        protected int GameTimeInState { get; private set; } = 0;
        /// <summary>
        /// Current state of the task (FSM).
        /// </summary>
        protected int State { get; private set; }
        /// <summary>
        /// Provides if the task has terminated.
        /// </summary>
        public bool HasTerminated => Flags.HasFlag(FSM_Flags.HasEnded);
        /// <summary>
        /// Provides if the task is aborted.
        /// </summary>
        public bool IsAborted => Flags.HasFlag(FSM_Flags.IsAborted);
        #endregion
        #region Ctor
        protected FSM_Task()
        {
            State = DefaultState;
            //
            GameTimeLastTick = GTA.Time.Current;
            TimeLastTick = Environment.TickCount;
        }
        #endregion
        #region Methods
        protected virtual FSM_Return ProcessPreFSM()
        {
            return FSM_Return.Continue;
        }
        protected virtual FSM_Return ProcessPostFSM()
        {
            return FSM_Return.Continue;
        }
        protected virtual FSM_Return ProcessFSM(int iCurrentState, FSM_Event eStateEvent)
        {
            return FSM_Return.Quit;
        }
        /// <summary>
        /// Sets the new FSM state.
        /// </summary>
        /// <param name="iNewState">The new state to set.</param>
        protected void SetState(int iNewState)
        {
            if (State != iNewState)
            {
                Flags |= FSM_Flags.CurrentStateNotYetInitialized;
            }
            State = iNewState;
        }
        /// <summary>
        /// Abort the running FSM task.
        /// </summary>
        public void Abort()
        {
            if (!Flags.HasFlag(FSM_Flags.HasEnded))
            {
                Flags |= FSM_Flags.IsAborted;
                Flags |= FSM_Flags.RestartStateOnResume;
                //
                ProcessFSM(State, FSM_Event.OnExit);
                Subtask?.Abort(); // Cascade abort
            }
        }
        /// <summary>
        /// Update the FSM task. Returns false if task has terminated.
        /// </summary>
        public bool Update()
        {
            // -- Timing management
            int tick = Environment.TickCount;
            // Elapsed time is the difference of two Environment.TickCount reads, so the sum stays
            // right across the wrap of the counter; the first delta is measured from construction,
            // not from the first Update.
            TimeInState += (tick - TimeLastTick);
            TimeRunning += (tick - TimeLastTick);
            TimeLastTick = tick;
            //
            int gtick = GTA.Time.Current;
            // Game time is tracked apart from real time because it does not advance while the game
            // is paused.
            GameTimeInState += (gtick - GameTimeLastTick);
            GameTimeRunning += (gtick - GameTimeLastTick);
            GameTimeLastTick = gtick;
            // --
            // Pre-process
            if (!Flags.HasFlag(FSM_Flags.SkipPreProcess) && ProcessPreFSM() == FSM_Return.Quit)
            {
                Flags |= FSM_Flags.HasEnded;
                return false;
            }
            int iUpdateIteration = 0;
            bool bForceQuit = false;
            // Each pass handles either the entry of a new state or one update of the current
            // state, so a transition runs the new state's OnEnter and then its first OnUpdate
            // within the same call.
            bool bProcessRerun = true; // For when a state exit leads to reprocessing the FSM immediately (OnEnter, OnUpdate, and OnExit of new state)
            bool bProcessSubtask = false; // For when quitting a subtask must wait to reprocess FSM before processing subtask
            while (bProcessRerun)
            {
                bProcessRerun = false;
                int iOldState = State;
                //
                if (Flags.HasFlag(FSM_Flags.CurrentStateNotYetInitialized))
                {
                    // A subtask queued by an earlier state is dropped so that only what this
                    // OnEnter queues gets installed.
                    NextSubtask = null;
                    //
                    if (ProcessFSM(State, FSM_Event.OnEnter) == FSM_Return.Quit)
                    {
                        ProcessFSM(State, FSM_Event.OnExit);
                        bForceQuit = true;
                    }
                    else
                    {
                        bProcessRerun = true;
                    }
                    //
                    Flags |= FSM_Flags.HasStarted;
                    // Entering a state clears the abort mark, so a task that was aborted and is
                    // then updated again resumes as if started fresh.
                    Flags &= ~FSM_Flags.IsAborted;
                    Flags &= ~FSM_Flags.CurrentStateNotYetInitialized;
                }
                else
                {
                    // The restart request is cleared before OnUpdate so that only a request made
                    // during this OnUpdate counts below.
                    Flags &= ~FSM_Flags.RestartCurrentState;
                    //
                    switch (ProcessFSM(State, FSM_Event.OnUpdate))
                    {
                        case FSM_Return.Continue:
                            // A transition happens when OnUpdate changed the state or asked for a
                            // restart; setting the same state does not count, because SetState
                            // only marks a change of value.
                            if (iOldState != State || Flags.HasFlag(FSM_Flags.RestartCurrentState))
                            {
                                // The old state gets OnExit before the timers reset and before the
                                // new state's OnEnter runs.
                                ProcessFSM(iOldState, FSM_Event.OnExit);
                                if (!Flags.HasFlag(FSM_Flags.KeepSubtaskBetweenTransitions))
                                {
                                    NextSubtask = null; // Revoke any new subtask since state has changed
                                }
                                TimeInState = 0;
                                GameTimeInState = 0;
                                //
                                if (ProcessFSM(State, FSM_Event.OnEnter) == FSM_Return.Quit)
                                {
                                    ProcessFSM(State, FSM_Event.OnExit);
                                    bForceQuit = true;
                                }
                                else
                                {
                                    bProcessRerun = true;
                                    // If the new state queued no subtask and did not ask to keep
                                    // the old one, the running subtask is aborted in this same
                                    // pass.
                                    if (NextSubtask == null && !Flags.HasFlag(FSM_Flags.KeepSubtaskBetweenTransitions))
                                    {
                                        Flags |= FSM_Flags.DeleteSubtask;
                                    }
                                }
                                // KeepSubtaskBetweenTransitions holds for one transition only and
                                // must be set again for the next one.
                                Flags &= ~FSM_Flags.KeepSubtaskBetweenTransitions;
                                Flags &= ~FSM_Flags.CurrentStateNotYetInitialized;
                            }
                            else if (!bProcessSubtask)
                            {
                                // The subtask is updated only after a pass in which the state
                                // stayed the same, so it never runs in a state that has just been
                                // left.
                                bProcessSubtask = true; // Process subtask after subtask termination
                            }
                            break;
                        case FSM_Return.Quit:
                            ProcessFSM(State, FSM_Event.OnExit);
                            bForceQuit = true;
                            break;
                    }
                    Flags &= ~FSM_Flags.RestartCurrentState;
                }
                //
                if (NextSubtask != null)
                {
                    // A newly queued subtask replaces the running one, and the old one is aborted
                    // first so that its own OnExit runs.
                    Subtask?.Abort();
                    Subtask = NextSubtask;
                    NextSubtask = null;
                }
                else if (Flags.HasFlag(FSM_Flags.DeleteSubtask))
                {
                    Subtask?.Abort();
                    Subtask = null;
                }
                Flags &= ~FSM_Flags.DeleteSubtask;
                Flags &= ~FSM_Flags.SubtaskFinished;
                //
                if (bProcessSubtask)
                {
                    bProcessSubtask = false;
                    // A null subtask gives null here, not false, so having no subtask never
                    // triggers a rerun. A finished subtask causes another pass so the parent can
                    // react in the same call while SubtaskFinished is set.
                    if (Subtask?.Update() == false)
                    {
                        Flags |= FSM_Flags.SubtaskFinished;
                        Flags |= FSM_Flags.DeleteSubtask;
                        bProcessRerun = true;
                    }
                }
                iUpdateIteration++;
                // This caps the passes at 30 per Update. Two states that keep switching to each
                // other would otherwise loop without end inside one call.
                if (iUpdateIteration >= 30)
                {
                    Log.Write(true, Log.Level.WARN, "FSM_Task", $"Infinite loop detected!");
                    break;
                }
            }
            // Any forced quit aborts the whole chain of subtasks, and the post-process does not
            // run.
            if (bForceQuit || Flags.HasFlag(FSM_Flags.HasEnded))
            {
                Flags |= FSM_Flags.HasEnded;
                Subtask?.Abort();
                return false;
            }
            // The post-process is gated by SkipPostProcess, independently of SkipPreProcess.
            if (!Flags.HasFlag(FSM_Flags.SkipPostProcess) && ProcessPostFSM() == FSM_Return.Quit)
            {
                Flags |= FSM_Flags.HasEnded;
                return false;
            }
            // -- End of code
            return true;
        }
        #endregion
    }
}
