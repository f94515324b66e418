using System;
namespace Beldenix
{

	/// <summary>
	/// Hash Rename Obfuscator aims to turn your private identifiers (names of methods, classes, their fields) into garbled keynames.
	/// You mark the targets (members) to be renamed with <see cref="HashRenameAttribute"/> or <see cref="SkipRenameAttribute"/>.
	/// </summary>
	public sealed class HashRenameAttribute : Attribute
	{
		/// <summary>
		/// This is a marker with no state; only its presence on a member matters.
		/// </summary>
		public HashRenameAttribute() { }
	}
	
	/// <summary>
	/// Hash Rename Obfuscator aims to turn your private identifiers (names of methods, classes, their fields) into garbled keynames.
	/// You mark the targets (members) to be renamed with <see cref="HashRenameAttribute"/> or <see cref="SkipRenameAttribute"/>.
	/// </summary>
	public sealed class SkipRenameAttribute : Attribute
	{
		/// <summary>
		/// This is a marker with no state; only its presence on a member matters.
		/// </summary>
		public SkipRenameAttribute() { }
	}
}
