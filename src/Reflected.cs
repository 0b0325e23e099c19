/*
 * Reads a property or field by name through reflection, from an object or, when given a Type, from
 * the type's static members.
 */
using System;
using System.Reflection;

namespace Pelvevel.Diff.Collector
{
	class Reflected
	{
		/// <summary>
		/// DeclaredOnly limits the search to members declared on that exact type, public or not; a
		/// Type argument selects static lookup with no target.
		/// </summary>
		static private object Get(Object src, string strName, BindingFlags type)
		{
			Boolean fStatic = (src is Type);
			Type ty = fStatic ? (Type)src : src.GetType();

			BindingFlags btSource = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | type;  
			btSource |= fStatic ? BindingFlags.Static  : BindingFlags.Instance;
            Object srcInvoke = fStatic ? null : src;

			return ty.InvokeMember(strName, btSource, null, srcInvoke, null);
		}
        static public object GetProperty(object src, string strName)
		{
			return Get(src, strName, BindingFlags.GetProperty);
		}
		static public object GetField(object src, string strName)
		{
			return Get(src, strName,  BindingFlags.GetField );
		}
	}
}
