using System.Collections.Generic;

namespace Beldenix
{
    // Keeps the most recent values in a ring buffer and reports their maximum and minimum
    public class MinMaxRingBuffer
	{
		//creates a set of numValues slots
		public MinMaxRingBuffer(int numValues)
		{
			nextIndex = 0;
			capacity = numValues;
			values = new List<int>();
		}

		public void Add(int value)
		{
			// The list grows until it holds capacity values, after which slots are overwritten in
			// turn. With capacity = 3, adding 5, 6, 7 and 8 leaves [8,6,7].
			if (nextIndex >= values.Count)
            {
				values.Add(value);
			}
            else
            {
				values[nextIndex] = value;
            }

			// numValues must be positive, because zero makes this modulo throw.
			nextIndex = (nextIndex + 1) % capacity;
		}

		//sets all values to newValue
		public void Fill(int newValue)
		{
			nextIndex = 0;
			while (nextIndex < capacity)
            {
				if (nextIndex >= values.Count)
                {
					values.Add(newValue);
				}
                else
                {
					values[nextIndex] = newValue;
                }
				
				nextIndex++;
			}
			nextIndex = 0;
		}

		public int GetMax()
		{
			// With no values yet, this returns int.MinValue, and GetMin returns int.MaxValue.
			int maxValue = int.MinValue;
			foreach(int value in values)
			{
				if (value > maxValue)
				{
					maxValue = value;
				}
			}

			return maxValue;
		}

		public int GetMin()
		{
			int minValue = int.MaxValue;
			foreach(int value in values)
			{
				if(value < minValue)
				{
					minValue = value;
				}
			}

			return minValue;
		}

		internal List<int> values;
		internal int capacity;
		internal int nextIndex;
	}
}
