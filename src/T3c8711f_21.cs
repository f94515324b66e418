using System.Collections.Generic;

namespace Beldenix
{
    // Keeps the most recent values in a ring buffer and reports their maximum and minimum
    public class T3c8711f_21
	{
		//creates a set of numValues slots
		public T3c8711f_21(int numValues)
		{
			F224 = 0;
			F223 = numValues;
			F222 = new List<int>();
		}

		public void M238(int value)
		{
			// The list grows until it holds F223 values, after which slots are overwritten in
			// turn. With F223 = 3, adding 5, 6, 7 and 8 leaves [8,6,7].
			if (F224 >= F222.Count)
            {
				F222.Add(value);
			}
            else
            {
				F222[F224] = value;
            }

			// numValues must be positive, because zero makes this modulo throw.
			F224 = (F224 + 1) % F223;
		}

		//sets all values to newValue
		public void M239(int newValue)
		{
			F224 = 0;
			while (F224 < F223)
            {
				if (F224 >= F222.Count)
                {
					F222.Add(newValue);
				}
                else
                {
					F222[F224] = newValue;
                }
				
				F224++;
			}
			F224 = 0;
		}

		public int M240()
		{
			// With no values yet, this returns int.MinValue, and M241 returns int.MaxValue.
			int maxValue = int.MinValue;
			foreach(int value in F222)
			{
				if (value > maxValue)
				{
					maxValue = value;
				}
			}

			return maxValue;
		}

		public int M241()
		{
			int minValue = int.MaxValue;
			foreach(int value in F222)
			{
				if(value < minValue)
				{
					minValue = value;
				}
			}

			return minValue;
		}

		internal List<int> F222;
		internal int F223;
		internal int F224;
	}
}
