/*
 * Provides the base for input-driven state machines. A machine starts in STATE_INVALID, Start
 * moves it to STATE_INITIALIZED, and each Input stores the message and hands it to the subclass's
 * ProcessMessage, which moves between states with SwitchState. Every switch raises OnStateChanged
 * synchronously with a StateChangedEventArgs. It holds the old and new state, the current message
 * as UserState, an optional extra object as UserState1, and any error. An exception escaping
 * ProcessMessage ends the machine in STATE_END with that exception.
 */
using System;

namespace Mirorel.KC501.Studio.Core
{
    public class StateChangedEventArgs : EventArgs
    {
        public int LastState { get; set; }
        public int CurrentState { get; set; }
        public object UserState { get; set; }
        public Exception Error { get; set; }
        public object UserState1 { get; set; }
        public StateChangedEventArgs(int lastState,int currentState,object userState,object userState1,Exception ex)
        {
            LastState = lastState;
            CurrentState = currentState;
            UserState = userState;
            UserState1 = userState1;
            Error = ex;
        }
    }

    public abstract class StateMachine<InputMessage>
        where InputMessage:new()
    {
        public event OnStateChangedEventHandler OnStateChanged;
        private void PostStateChangedEvent(StateChangedEventArgs args)
        {
            if (OnStateChanged != null)
                OnStateChanged(this, args);
        }              

        /// <summary>
        /// int.MinValue and int.MaxValue leave the values from STATE_USER_BASE (1) upward free for
        /// subclass states.
        /// </summary>
        public const int STATE_INVALID = int.MinValue;
        public const int STATE_INITIALIZED = 0;        
        // A started machine waits for its input in STATE_INITIALIZED; the machines name it
        // STATE_IDLE or STATE_INITIAL.
        public const int STATE_IDLE = STATE_INITIALIZED;
        public const int STATE_INITIAL = STATE_INITIALIZED;
        public const int STATE_END = int.MaxValue;
        public const int STATE_USER_BASE = 1;
        public int CurrentState { get; protected set; }
        public InputMessage CurrentMessage { get; private set; }
        protected abstract void ProcessMessage(InputMessage message);

        protected StateMachine()
        {
            CurrentState = STATE_INVALID;
        }
        public void Start()
        {
            // Only a fresh machine can start; a second call, or a call after the end, does
            // nothing.
            if (CurrentState != STATE_INVALID) return;
            SwitchState(STATE_INITIALIZED, null, null);
        }
        public void Stop()
        {
            // Raises no event when the machine has already ended; otherwise ends it with no error.
            if (CurrentState == STATE_END) return;
            SwitchState(STATE_END, null,null);
        }
        public void Input(InputMessage message)
        {
            // Input does not check the state, so ProcessMessage decides what each state accepts.
            // An exception thrown by an OnStateChanged handler during a switch inside
            // ProcessMessage is also caught here and causes a second switch to STATE_END.
            try
            {
                CurrentMessage = message;
                ProcessMessage(message);
            }
            catch(Exception ex)
            {
                SwitchState(STATE_END, ex,null);
            }
        }
        protected void SwitchState(int to, Exception ex = null, object state = null)
        {
            int last = CurrentState;
            // The state is set before the event, so handlers reading CurrentState see the new
            // state; the event is raised even when the state does not change.
            CurrentState = to;
            PostStateChangedEvent(new StateChangedEventArgs(last, CurrentState, CurrentMessage, state, ex));
        }

    }                
    
}
