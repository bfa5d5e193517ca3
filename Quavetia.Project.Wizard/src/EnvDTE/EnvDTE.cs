/*
 * Declares COM interfaces for the IDE's automation model (EnvDTE) and for VSLangProj project
 * references, marked TypeIdentifier so the runtime treats each one as the IDE's own type with the
 * same GUID. The wizard starts at _DTE.Solution and walks Projects and their Properties. It also
 * walks SolutionBuild, then SolutionConfigurations, then SolutionContexts to set per-project build
 * flags. Every member is called through the dispatch ID on its accessor, so those IDs and the
 * interface GUIDs must match the IDE's definitions exactly.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EnvDTE
{
	[ComImport, Guid("866311E6-C887-4143-9833-645F5B93F6F1"), TypeIdentifier]
	[DefaultMember("Name")]
	public interface Project
	{
		/// <summary>
		/// DispId 0 makes Name the dispatch default value; the getter and setter share that ID.
		/// </summary>
		string Name
		{
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;

			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		Properties Properties
		{
			[DispId(203)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		/// <summary>
		/// Returns the project's language-specific automation object as IDispatch; the wizard casts
		/// it to VSProject and skips the project when that cast yields null.
		/// </summary>
		object Object
		{
			[DispId(205)]
			[return: MarshalAs(UnmanagedType.IDispatch)]
			get;
		}

        /// <summary>
        /// The wizard builds a companion project's unique name from this value by string
        /// replacement, so its exact form matters there.
        /// </summary>
        string FullName
        {
            [DispId(209)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

	[ComImport, DefaultMember("Item"), Guid("E3EC0ADD-31B3-461F-8303-8A5E6931257A"), TypeIdentifier]
	public interface Projects : IEnumerable
	{
		/// <summary>
		/// DispId -4 is the standard COM enumerator ID; the custom marshaler turns the returned
		/// IEnumVARIANT into an IEnumerator so foreach works, and 'new' hides the inherited
		/// IEnumerable method so this COM slot is called.
		/// </summary>
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
		new IEnumerator GetEnumerator();
	}

	[ComImport, DefaultMember("Item"), Guid("4CC8CCF5-A926-4646-B17F-B4940CAED472"), TypeIdentifier]
	public interface Properties : IEnumerable
	{
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
		new IEnumerator GetEnumerator();
	}

	[ComImport, DefaultMember("Value"), Guid("7B988E06-2581-485E-9322-04881E0600D0"), TypeIdentifier]
	public interface Property
	{
		/// <summary>
		/// Marshalled as a VARIANT, so the getter yields a boxed value whose type depends on the
		/// property; the wizard concatenates it into a string key.
		/// </summary>
		object Value
		{
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;

			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Struct)]
			set;
		}

		string Name
		{
			[DispId(40)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}

	/// <summary>
	/// Reached through Solution.SolutionBuild; gives access to the per-configuration project
	/// contexts.
	/// </summary>
	[ComImport, Guid("A3C1C40C-9218-4D4C-9DAA-075F64F6922C"), TypeIdentifier]
	public interface SolutionBuild
	{
		SolutionConfigurations SolutionConfigurations
		{
			[DispId(13)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[ComImport, Guid("60AAAD75-CB8D-4C62-9959-24D6A6A50DE7"), TypeIdentifier, DefaultMember("Name")]
	public interface SolutionConfiguration
	{
		SolutionContexts SolutionContexts
		{
			[DispId(3)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	
	[ComImport, Guid("23E78ED7-C9E1-462D-8BC6-366003486ED9"), TypeIdentifier, DefaultMember("Item")]
	public interface SolutionConfigurations : IEnumerable
	{
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef=typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
		new IEnumerator GetEnumerator();
	}

	[ComImport, Guid("FC6A1A82-9C8A-47BB-A046-6E965DF5A99B"), TypeIdentifier]
	public interface SolutionContext
	{
		string ProjectName
		{
			[DispId(3)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// Setting this to false on a context excludes that project from the configuration's build.
		/// </summary>
		bool ShouldBuild
		{
			[DispId(6)]
			get;
			[DispId(6)]
			[param: In]
			set;
		}
	}

	[ComImport, Guid("0685B546-FB84-4917-AB98-98D40F892D61"), TypeIdentifier, DefaultMember("Item")]
	public interface SolutionContexts : IEnumerable
	{
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
		new IEnumerator GetEnumerator();
	}

	[ComImport, Guid("26F6CC4B-7A48-4E4D-8AF5-9E960232E05F"), TypeIdentifier]
	public interface Solution
	{
		SolutionBuild SolutionBuild
		{
			[DispId(38)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		Projects Projects
		{
			[DispId(41)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[ComImport, Guid("0B48100A-473E-433C-AB8F-66B9739AB620"), TypeIdentifier]
	public interface ProjectItem
	{
	}

	/// <summary>
	/// Root object the wizard receives as automationObject; every other interface here is reached
	/// from its Solution.
	/// </summary>
	[ComImport, DefaultMember("Name"), Guid("04A72314-32E9-48E2-9B87-A63603454F3E"), TypeIdentifier]
	public interface _DTE
	{
		Solution Solution
		{
			[DispId(209)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}

namespace VSLangProj
{
	[ComImport, Guid("35D6FB50-35B6-4C81-B91C-3930B0D95386"), TypeIdentifier]
	public interface Reference
	{
		/// <summary>
		/// Removes this reference from its project.
		/// </summary>
		[DispId(4)]
		void Remove();

		string Name
		{
			[DispId(5)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}

	[ComImport, DefaultMember("Item"), Guid("B8758EE4-0553-4BC9-8432-440449D35C14"), TypeIdentifier]
	public interface References : IEnumerable
	{
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
		new IEnumerator GetEnumerator();

		/// <summary>
		/// Adds a project-to-project reference to the given solution project and returns the new
		/// Reference.
		/// </summary>
		[DispId(8)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Reference AddProject([In, MarshalAs(UnmanagedType.Interface)] EnvDTE.Project pProject);
	}

	[TypeIdentifier]
	[ComImport, Guid("2CFB826F-F6BF-480D-A546-95A0381CC411")]
	public interface VSProject
	{
		/// <summary>
		/// Gives the wizard the project's reference list, which it scans for placeholder names and
		/// extends with AddProject.
		/// </summary>
		References References
		{
			[DispId(1)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}
