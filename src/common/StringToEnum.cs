/*
 * String-to-enum extensions using case-sensitive Enum.Parse, with and without a fallback value.
 */
using System;

namespace common
{
	public static class StringToEnum
	{
		public static T ToEnum<T>(this string value)
		{
			return (T)Enum.Parse(typeof(T), value, false);
		}
 
		/// <summary>
		/// Returns defaultValue for null, empty or unparsable input instead of throwing.
		/// </summary>
		public static T ToEnum<T>(this string value, T defaultValue)
		{
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}
 
			try
			{
				return (T)Enum.Parse(typeof(T), value, false);
			}
			catch
			{
				return defaultValue;
			}
		}
	}
}
