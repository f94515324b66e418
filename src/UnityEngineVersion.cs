/*
 * Parses Unity version strings such as "2021.3.5f1" into year, stream, update, suffix letter and
 * suffix number, maps the letter to a release stream, and formats the parts back into a string.
 * current parses Application.unityVersion on first use and keeps the result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Beldenix
{
	/// <summary>
	/// Represent a Unity version.
	/// Nested in the <c>Beldenix</c> namespace to avoid nameclashes.
	/// </summary>
	public class UnityEngineVersion
	{
		private static UnityEngineVersion _current = null;

		/// <summary>
		/// Letters not listed here map to Stream.Unknown in releaseStream.
		/// </summary>
		private static readonly Dictionary<char, Stream> StreamMap = new Dictionary<char, Stream>
		{
			{ 'a', Stream.Alpha },
			{ 'b', Stream.Beta },
			{ 'p', Stream.Patch },
			{ 'f', Stream.Final }
		};

		private readonly int _year;
		private readonly int _stream;
		private readonly int _update;
		private readonly char? _suffixCharacter;
		private readonly int? _suffixNumber;

		public UnityEngineVersion(int year, int stream, int update)
		{
			_year = year;
			_stream = stream;
			_update = update;
		}

		public UnityEngineVersion(int year, int stream, int update, char? suffixCharacter, int? suffixNumber)
			: this(year, stream, update)
		{
			_suffixCharacter = suffixCharacter;
			_suffixNumber = suffixNumber;
		}

		public static UnityEngineVersion current
		{
			get
			{
				if (_current == null)
				{
					_current = Parse(Application.unityVersion);
				}
				return _current;
			}
		}
		/// <summary>
		/// Represents a Unity release stream.
		/// </summary>
		public enum Stream
		{
			Alpha,
			Beta,
			Patch,
			Final,
			Unknown
		}

		public int year { get { return _year; } }
		public int stream { get { return _stream; } }
		public int update { get { return _update; } }
		public char? suffixCharacter { get { return _suffixCharacter; } }
		public int? suffixNumber { get { return _suffixNumber; } }

		public Stream releaseStream
		{
			get
			{
				Stream stream;
				if (suffixCharacter.HasValue && StreamMap.ContainsKey(suffixCharacter.Value))
				{
					stream = StreamMap[suffixCharacter.Value];
				}
				else
				{
					stream = Stream.Unknown;
				}
				return stream;
			}
		}

		public override string ToString()
		{
			// For example, 2021, 3, 5, 'f' and 1 format as "2021.3.5f1".
			if (suffixCharacter.HasValue && suffixNumber.HasValue)
			{
				return string.Format("{0}.{1}.{2}{3}{4}", year, stream, update, suffixCharacter, suffixNumber);
			}
			else if (suffixCharacter.HasValue)
			{
				return string.Format("{0}.{1}.{2}{3}", year, stream, update, suffixCharacter);
			}
			else if (suffixNumber.HasValue)
			{
				return string.Format("{0}.{1}.{2}{3}", year, stream, update, suffixNumber);
			}
			return string.Format("{0}.{1}.{2}", year, stream, update); ;
		}

		public static UnityEngineVersion Parse(string rawVersion)
		{
			// "2021.3.5f1" gives groups 2021, 3, 5, "f" and "1"; the last two groups are captured
			// but not read. Groups.Count is fixed by the pattern, and groups that did not match
			// have an empty Value, so the length checks decide. A string with no match leaves
			// group 1 empty, and Convert.ToInt32 throws.
			Match match = Regex.Match(rawVersion, @"(\d+)\.(\d+)\.(\d+)([a-z])?(\d+)?([a-z])?(\d+)?");

			int year = Convert.ToInt32(match.Groups[1].Value);
			int stream = Convert.ToInt32(match.Groups[2].Value);
			int update = Convert.ToInt32(match.Groups[3].Value);
			char? suffixCharacter = match.Groups.Count > 4 && match.Groups[4].Value != null
				&& match.Groups[4].Value.Length > 0 ? (char?)match.Groups[4].Value[0] : null;
			int? suffixNumber = match.Groups.Count > 5 && match.Groups[5].Value != null
				&& match.Groups[5].Value.Length > 0 ? (int?)Convert.ToInt32(match.Groups[5].Value) : null;

			return new UnityEngineVersion(year, stream, update, suffixCharacter, suffixNumber);
		}

		/// <summary>
		/// Finds the position of the first character that is not a digit.
		/// </summary>
		/// <param name="value">The string to scan.</param>
		/// <returns>
		/// The index of the first non-digit character, or <c>null</c> if every character is a digit.
		/// </returns>
		private static int? IndexOfFirstNonDigit(string value)
		{
			// For example, "12a" returns 2, and an empty string returns null.
			for (int i = 0; i < value.Length; i++)
			{
				if (!char.IsDigit(value[i]))
				{
					return i;
				}
			}
			return null;
		}

		public bool Equals(UnityEngineVersion subject)
		{
			// Both suffixes must match, and two absent (null) values count as equal.
			return year == subject.year && stream == subject.stream && update == subject.update
				&& suffixCharacter == subject.suffixCharacter && suffixNumber == subject.suffixNumber;
		}
	}
}
