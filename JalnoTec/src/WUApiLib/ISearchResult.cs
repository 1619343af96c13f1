/*
 * Declares a COM interop view of a Windows Update search result, exposing only its Updates
 * collection through its dispatch ID.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    [ComImport]
    [TypeIdentifier]
    [Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C")]
    public interface ISearchResult
    {
        [DispId(1610743811)]
        UpdateCollection Updates { [MethodImpl(MethodImplOptions.InternalCall)][DispId(1610743811)][return:MarshalAs(UnmanagedType.Interface)] get; }
    }
}
