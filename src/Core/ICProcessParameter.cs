/*
 * Carries one IC operation's inputs and its output between the caller and the state machines; the
 * machines here read FuncLine, IcType and Context, and fill Content.
 */
using System;
using Mirorel.KC501.Studio.Script;
namespace Mirorel.KC501.Studio.Core
{
	public class ICProcessParameter
	{
		public uint FuncLine
		{
			get;
			set;
		}

		public bool IsRead
		{
			get;
			set;
		}

		public uint Count
		{
			get;
			set;
		}

		public uint Address
		{
			get;
			set;
		}

		public ushort BlockSize
		{
			get;
			set;
		}

		public byte[] Content
		{
			get;
			set;
		}

		public ICType IcType
		{
			get;
			set;
		}

		public AppContext Context
		{
			get;
			set;
		}
	}
}
