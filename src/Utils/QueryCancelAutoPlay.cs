/*
 * Declares the Windows Shell COM interface through which the Shell asks an application whether to
 * cancel AutoPlay for new media, and the content-type flags it passes along.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

[ComImport,
 Guid("DDEFE873-6997-4e68-BE26-39B633ADBE12"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IQueryCancelAutoPlay
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of raising an exception; 1 (S_FALSE)
    /// cancels AutoPlay and 0 (S_OK) allows it.
    /// </summary>
    [PreserveSig]
    int DisableAutoPlay([MarshalAs(UnmanagedType.LPWStr)] string pszPath, [MarshalAs(UnmanagedType.U4)] AutorunContent dwContentType, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel, [MarshalAs(UnmanagedType.U4)] int dwSerialNumber);
}

[Flags]
public enum AutorunContent
{
    AutorunInf = 0x2,
    AudioCD = 0x4,
    DVDMovie = 0x8,
    BlankCD = 0x10,
    BlankDVD = 0x20,
    UnknownContent = 0x40,
    AutoPlayPictures = 0x80,
    AutoPlayMusics = 0x100,
    AutoPlayMovies = 0x200
}
