/*
 * Holds a value that may still be on its way. A result is nothing by default, pending, or complete
 * with a value, and a pending result can remember the last complete value. Assigning a T makes a
 * complete result, and reading one as T returns the stored value whatever the state.
 */
using UnityEngine;

namespace TeldeTix
{
    public struct RequestResult<T>
    {
		enum State
		{
			None,
			Pending,
			Complete
		}
		
		public static RequestResult<T> CreatePending()
		{
			return new RequestResult<T> { state = State.Pending };
		}

		/// <summary>
		/// Carries the old complete value forward so callers can keep using it while the new
		/// request runs; it is stored through the implicit conversion to T.
		/// </summary>
		public static RequestResult<T> CreatePending( RequestResult<T> currentResult )
		{
			RequestResult<T> requestResult = default(RequestResult<T>);
			
			requestResult.state                   = State.Pending;
			
			if ( currentResult.IsComplete )
			{
				requestResult.hasPreviousCompleteValue = true;
				requestResult.previousCompleteValue    = currentResult;
			}

			return requestResult;
		}

		public bool IsPending
		{
			get { return state == State.Pending; }
		}

		public bool IsComplete
		{
			get { return state == State.Complete; }
		}

        public static implicit operator T( RequestResult<T> param )
        {
            // Gives default(T) for pending or empty results, so check IsComplete first.
            return param.value;
        }

        public static implicit operator RequestResult<T>( T param )
        {
            return new RequestResult<T> 
            { 
                value = param,
                state = State.Complete
            };
        }

        public bool HasPreviousCompleteValue
        {
            get { return hasPreviousCompleteValue; }
        }

        public T PreviousCompleteValue
        {
            get
            {

                return previousCompleteValue;
            }
        }

        public override string ToString()
        {
            if ( IsComplete )
                return value.ToString();
            else if ( IsPending )
                return "<pending>";
            else
                return "<nothing>";
        }

        private T value;
		private State state;
		private T previousCompleteValue;
		private bool hasPreviousCompleteValue;
	}
}
