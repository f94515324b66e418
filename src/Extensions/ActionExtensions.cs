/*
 * Extension methods that invoke a delegate only when it is non-null, so events with no subscribers
 * can be raised without a null check, with zero, one or two arguments.
 */
using System;

namespace Beldenix.Extensions
{
	
	public static class ActionExtensions
	{
		public static void Notify(this Action subject)
		{
			if (subject == null)
			{
				return;
			}
				
			subject();
		}
		
		public static void Notify<T>(this Action<T> subject, T argument)
		{
			if (subject == null)
			{
				return;
			}
				
			subject(argument);
		}
		
		public static void Notify<T, U>(this Action<T, U> subject, T argument1, U argument2)
		{
			if (subject == null)
			{
				return;
			}
				
			subject(argument1, argument2);
		}
	}
}
