/*
 * Declares the few Windows firewall COM types the program uses: rule direction and action enums, a
 * rule with six read-write properties, the policy's Rules collection, and Add and Remove on it.
 * Guid, DispId and MarshalAs set how each call crosses into COM, and TypeIdentifier marks each
 * type as equivalent to the type library's own. A rule is filled through its setters, passed to
 * Add, and later removed by its Name alone.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NetFwTypeLib
{
	/// <summary>
	/// NET_FW_RULE_DIRECTION_
	/// </summary>
	[TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_RULE_DIRECTION_")]
	public enum NET_FW_RULE_DIRECTION_
	{

		/// <summary>
		/// Values 1 and 2 are the directions; 3 only marks the end of the range.
		/// </summary>
		NET_FW_RULE_DIR_IN = 1,

		NET_FW_RULE_DIR_OUT = 2,

		NET_FW_RULE_DIR_MAX = 3
	}

	/// <summary>
	/// NET_FW_ACTION_
	/// </summary>
	[TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
	public enum NET_FW_ACTION_
	{

		/// <summary>
		/// Implicit numbering makes BLOCK 0 and ALLOW 1, values the Action property passes as they
		/// are.
		/// </summary>
		NET_FW_ACTION_BLOCK,

		NET_FW_ACTION_ALLOW,

		NET_FW_ACTION_MAX
	}

	/// <summary>
	/// INetFwRule
	/// </summary>
	[Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
	[TypeIdentifier]
	[ComImport]
	public interface INetFwRule
	{
		/// <summary>Name</summary>
		[DispId(1)]
		string Name
		{
			// Strings cross in both directions as BSTRs, per the MarshalAs on the getter's return
			// and the setter's parameter.
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>ApplicationName</summary>
		[DispId(3)]
		string ApplicationName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(3)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(3)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>Direction</summary>
		[DispId(11)]
		NET_FW_RULE_DIRECTION_ Direction
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(11)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(11)]
			[param: In]
			set;
		}

		/// <summary>InterfaceTypes</summary>
		[DispId(13)]
		string InterfaceTypes
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(13)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(13)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>Enabled</summary>
		[DispId(14)]
		bool Enabled
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(14)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(14)]
			[param: In]
			set;
		}

		/// <summary>Action</summary>
		[DispId(18)]
		NET_FW_ACTION_ Action
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(18)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(18)]
			[param: In]
			set;
		}
	}

	/// <summary>
	/// INetFwPolicy2
	/// </summary>
	[TypeIdentifier]
	[Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
	[ComImport]
	public interface INetFwPolicy2
	{
		/// <summary>Rules</summary>
		[DispId(7)]
		INetFwRules Rules
		{
			// The collection comes back as an interface pointer; being IEnumerable, it can be
			// walked with foreach.
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(7)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	/// <summary>
	/// INetFwRules
	/// </summary>
	[TypeIdentifier]
	[Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
	[ComImport]
	public interface INetFwRules : IEnumerable
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		void Add([In] [MarshalAs(UnmanagedType.Interface)] INetFwRule rule);
		/// <summary>
		/// Remove takes a name, not a rule object, so a rule meant for later removal needs a
		/// distinct Name.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		void Remove([In] [MarshalAs(UnmanagedType.BStr)] string Name);
	}
}
