/*
 * Declares the COM interface by its GUID so a script element's text property can be read and
 * written as a BSTR through dispatch id 1006.
 */
using System;
using System.Runtime.InteropServices;

namespace mshtml
{
    //
    // Interfaces
    //

    [ComImport]
    [TypeIdentifier]
    [Guid("3050F28B-98B5-11CF-BB82-00AA00BDCE0B")]
    public interface IHTMLScriptElement
    {
        string text
        {
            [DispId(1006)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;

            [DispId(1006)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}
