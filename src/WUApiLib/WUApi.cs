/*
 * COM interop declarations from the Windows Update Agent API. They let managed code read update
 * categories and follow a download job's progress. ComImport together with each Guid binds an
 * interface to its COM counterpart, and the DispId attributes give the dispatch ids used for
 * late-bound calls. A download job exposes its updates and a progress object, and
 * IDownloadCompletedCallback receives the job and its arguments when the download finishes.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib
{
	[ComImport]
	[Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B")]
	[DefaultMember("Name")]
	public interface ICategory
	{
		[DispId(0)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(1610743809)]
		string CategoryID
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743809)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}
	[ComImport]
	[Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37")]
	[DefaultMember("Item")]
	public interface ICategoryCollection : IEnumerable
	{
		/// <summary>
		/// Dispatch id -4 is the standard COM enumerator id. The custom marshaler wraps the
		/// returned IEnumVARIANT as an IEnumerator so foreach works over the collection.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();
	}
	[ComImport]
	[Guid("77254866-9F5B-4C8E-B9E2-C77A8530D64B")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDownloadCompletedCallback
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Invoke([In] [MarshalAs(UnmanagedType.Interface)] IDownloadJob downloadJob, [In] [MarshalAs(UnmanagedType.Interface)] IDownloadCompletedCallbackArgs callbackArgs);
	}
	[ComImport]
	[Guid("C574DE85-7358-43F6-AAE8-8697E62D8BA7")]
	public interface IDownloadJob
	{
		[DispId(1610743810)]
		bool IsCompleted
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743810)]
			get;
		}

		[DispId(1610743811)]
		UpdateCollection Updates
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743811)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743813)]
		[return: MarshalAs(UnmanagedType.Interface)]
		IDownloadProgress GetProgress();
	}
	[ComImport]
	[Guid("D31A5BAC-F719-4178-9DBB-5E2CB47FD18A")]
	public interface IDownloadProgress
	{
		/// <summary>
		/// The byte counts arrive as decimal, the managed form of a COM DECIMAL.
		/// </summary>
		[DispId(1610743813)]
		decimal TotalBytesDownloaded
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743813)]
			get;
		}

		[DispId(1610743814)]
		decimal TotalBytesToDownload
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743814)]
			get;
		}
	}
}
