using GTA;
using GTA.Native;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace System
{
    /// <summary>
    /// Thread-safe random helpers over one shared System.Random, which is not safe to call from
    /// several threads without the lock.
    /// </summary>
    public class RandomNumber
    {
		// Shared, static Random instance
		private static readonly Random R = new Random();
		// Object for locking to make access thread-safe
		private static readonly object syncLock = new object();

		public static int Get( int min, int max )
		{

			// A range holding at most one value, or a reversed one, returns min without calling
			// Random, so Next never sees max < min.
			if( max - min <= 1 ) return min;

			try
			{
				int randomNumber;
				lock( syncLock )
				{
					randomNumber = R.Next( min, max );
				}

				if( randomNumber < min ) return min;
				if( randomNumber > max ) return max;

				return randomNumber;
			}
			catch
			{
				// Any exception thrown while drawing yields 0, not min.
				return 0;
			}
		}
        public static int Get( int max )
        {
            return Get( 0, max );
        }

        public static float Get( float min, float max )
        {
            // Both bounds are truncated toward zero, e.g. Get(1.9f, 4.7f) becomes Get(1, 4) and
            // returns 1, 2 or 3.
            return Get( (int)min, (int)max );
        }

		public static bool GetBool()
		{
			return GetDouble() >= 0.5;
		}

        public static float GetFloat( double min, double max )
        {
			lock( syncLock )
			{
				// Result lies in [min, max).
				return (float)(R.NextDouble() * (max - min) + min);
			}
        }

        public static double GetDouble()
        {
			lock( syncLock )
			{
				return R.NextDouble();
			}
        }

	}
}

namespace System.Collections.Generic
{
    public class WeightedList<T>
    {
        /// <summary>
        /// _list and _weights are parallel: the weight of _list[i] is _weights[i].
        /// </summary>
        private readonly List<T> _list;
        private readonly List<int> _weights;
        /// <summary>
        /// Always 1 plus the sum of all weights, because Random.Next excludes its upper bound. With
        /// weights 3 and 2 it is 6, and Get(1, 6) draws 1..5.
        /// </summary>
        private int _totalWeight = 1;

        public WeightedList()
        {
			_list = new List<T>();
			_weights = new List<int>();
        }

		public WeightedList(int capacity)
		{
			_list = new List<T>(capacity);
			_weights = new List<int>(capacity);
		}

        /// <summary>
        /// Changes made through List or Weights do not update _totalWeight.
        /// </summary>
        public List<T> List
        {
            get { return _list; }
        }

		public List<int> Weights
		{
			get { return _weights; }
		}

		public int Count {
			get { return _list.Count; }
		}

        // Adds item to list with optional weight param which defualts to 1
        public bool Add(T item, int weight = 1)
        {
            // Weights below 1 are rejected and the list is left unchanged.
            if(weight < 1) return false;

            // Don't add a duplicate item, but increase its weight
            if (!_list.Contains(item)) {
                _list.Add(item);
                _weights.Add(weight);
                _totalWeight += weight;
            }
            else
            {
                // Item already in list, add weight to current
                _weights[_list.IndexOf(item)] += weight;
                _totalWeight += weight;
            }

            return true;
        }

		// Removes 1st instance of first occurance of the item in the weighted list
		public bool Remove(T item)
		{
			if( _list.Contains( item ) )
			{
				int idx = _list.IndexOf( item ); 
				_totalWeight -= _weights[ idx ];
				_weights.RemoveAt( idx );
                _list.Remove( item );
				return true;
			}

			return false;
		}

        public bool RemoveAt(int idx)
        {
            if(_list.Count > idx)
            {
                _totalWeight -= _weights[idx];
                _weights.RemoveAt(idx);
                _list.RemoveAt(idx);

                return true;
            }

            return false;
        }

        // Clears the weighted list
        public void Clear()
        {
            // Reset to 1, not 0, to keep the total at 1 plus the weight sum.
            _totalWeight = 1;
            _weights.Clear();
            _list.Clear();
        }

		public void TrimExcess()
		{
			_list.TrimExcess();
			_weights.TrimExcess();
		}

		public int GetRandomIndex()
		{
			// For a list with 1 element, just return the 0 index, without regard for weight
			if( _list.Count == 1 ) return 0;

			// Draws 1..sum of weights. With weights 3 and 2, draws 1–3 pick index 0 and 4–5 pick
			// index 1.
			int i = RandomNumber.Get( 1, _totalWeight ); // 1 - weight
			int j = 0;

			for( int k = 0; k < _weights.Count; k++ )
			{
				j += _weights[ k ];

				if( i <= j )
				{
					return k;
				}
			}

			// Reached for an empty list, since Get(1, 1) returns 1 and the loop does not run.
			return 0;
		}

		public T GetRandomElement()
        {
			// For a list with 1 element, just return the 0 index, without regard for weight
			if( _list.Count == 1 ) return _list[ 0 ];

			int i = RandomNumber.Get( 1, _totalWeight ); // 1 - weight
            int j = 0;

            for( int k = 0; k < _weights.Count; k++)
            {
                j += _weights[k];

                if(i <= j)
                {
                    return _list[k];
                }
            }

            return _list[ 0 ];
        }

        /// <summary>
        /// Returns a random element in the list that satisfies the provided predicate.  Returns the default T for the list if none exist
        /// </summary>
        /// <param name="predicate">True/False lambda expression ie. x => x == 4</param>
        /// <returns>Random element in the list that returns true from the predicate</returns>
        public T GetRandomElementMatchingPredicate(Predicate<T> predicate)
        {
			// For a list with 1 element that meets the predicate, just return the 0 index, without regard for weight
			if( _list.Count == 1 && predicate.Invoke( _list[ 0 ] ) ) return _list[ 0 ];

            List<T> temporaryElements = new List<T>();
            List<int> temporaryWeights = new List<int>();
            // Starts at 1 for the same exclusive-bound reason as _totalWeight. Only matching
            // items' weights are added.
            int weight = 1;

            for (int i = 0; i < _list.Count; i++)
            {
                if(predicate.Invoke(_list[i]))
                {
                    temporaryElements.Add(_list[i]);
                    temporaryWeights.Add(_weights[i]);
                    weight += _weights[i];
                }
            }

            if(temporaryElements.Count == 0)
            {
                // Also reached when the single element fails the predicate, since the shortcut
                // above does not apply.
                return default(T);
            }

            int randomNumber = RandomNumber.Get(1, weight);
            int j = 0;

            for (int k = 0; k < temporaryWeights.Count; k++)
            {
                j += temporaryWeights[k];

                if (randomNumber <= j)
                {
                    return temporaryElements[k];
                }
            }

			return temporaryElements[ 0 ]; // Shouldn't reach this point
        }

		/// <summary>
		/// Returns a random INDEX of the weighted list entries that matches the specified predicate.  Returns -1 if no match is found
		/// </summary>
		/// <param name="predicate"></param>
		/// <returns></returns>
		public int GetRandomIndexMatchingPredicate(Predicate<T> predicate)
		{
			// For a list with 1 element that meets the predicate, just return the 0 index, without regard for weight
			if( _list.Count == 1 && predicate.Invoke( _list[ 0 ] ) ) return 0;

			List<int> temporaryElements = new List<int>();
			List<int> temporaryWeights = new List<int>();
			int weight = 1;

			for( int i = 0; i < _list.Count; i++ )
			{
				if( predicate.Invoke( _list[ i ] ) )
				{
					temporaryElements.Add( i );
					temporaryWeights.Add( _weights[ i ] );
					weight += _weights[ i ];
				}
			}

			if( temporaryElements.Count == 0 )
			{
				return -1;
			}

			// Returns an index into the full list, not into the matching subset.
			int randomNumber = RandomNumber.Get( 1, weight );
			int j = 0;

			for( int k = 0; k < temporaryWeights.Count; k++ )
			{
				j += temporaryWeights[ k ];

				if( randomNumber <= j )
				{
					return temporaryElements[ k ];
				}
			}

			return temporaryElements[ 0 ]; // Shouldn't reach this point
		}
	}
}

namespace GTA
{
    public static class WorldLimits
    {
        public const float X_Min = -16000f;
        public const float X_Max = 16000f;
        public const float Y_Min = -16000f;
        public const float Y_Max = 16000f;
        public const float Z_Min = -1700f;
        public const float Z_Max = 2700f;

        public const float X_Rep_Min = -8192f;
        public const float X_Rep_Max = 8192f;
        public const float Y_Rep_Min = -8192f;
        public const float Y_Rep_Max = 8192f;

        public const float Z_Valid_Min = -200f;

        public static readonly Vector3 BottomLeft = new Vector3(X_Min, Y_Min, Z_Min);
        public static readonly Vector3 TopRight = new Vector3(X_Max, Y_Max, Z_Max);

        public static bool IsWithinWorldLimits(this Vector3 position)
        {
            // Bounds are exclusive: a coordinate equal to a limit counts as outside.
            return position.X > X_Min && position.X < X_Max && 
			       position.Y > Y_Min && position.Y < Y_Max && 
				   position.Z > Z_Min && position.Z < Z_Max;
        }

        public static bool IsWithinWorldRepresentationLimits(this Vector3 position)
        {
            // Narrower X/Y range than IsWithinWorldLimits, but the same Z range.
            return position.X > X_Rep_Min && position.X < X_Rep_Max &&
                   position.Y > Y_Rep_Min && position.Y < Y_Rep_Max &&
                   position.Z > Z_Min && position.Z < Z_Max;
        }
    }
}
