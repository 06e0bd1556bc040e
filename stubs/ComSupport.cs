// Stand-in for Microsoft's COM support library (comsupp.lib), compiled into the program as the
// static library was: _com_issue_error raises the COM error as a managed exception, and _bstr_t's
// ANSI conversions. Not the real library.
using System.Runtime.InteropServices;

/// <summary>
/// A raised COM error: Error is the _com_error, whose code ComErrorGetCode reads.
/// </summary>
internal sealed class ComErrorException : global::System.Exception
{
    internal _com_error Error;

    internal unsafe ComErrorException(int hr)
        : base("COM error 0x" + hr.ToString("X8"))
    {
        fixed (_com_error* error = &Error)
        {
            *(int*)((nint)error + 4) = hr;
        }
    }
}

internal partial class Module1
{
    internal static void _com_issue_error(int p0)
    {
        throw new ComErrorException(p0);
    }

    internal static unsafe void _com_issue_errorex(int p0, IUnknown* p1, _GUID* p2)
    {
        throw new ComErrorException(p0);
    }

    /// <summary>
    /// A narrow copy of the BSTR in the ANSI code page, from the native heap (freed with FreeArray).
    /// </summary>
    internal static unsafe sbyte* BstrToAnsi(ushort* p0)
    {
        if (p0 == null)
        {
            return null;
        }
        byte[] bytes = global::System.Text.Encoding.Default.GetBytes(new string((char*)p0, 0, (int)(SysStringByteLen(p0) / 2)));
        sbyte* ansi = (sbyte*)@new((uint)bytes.Length + 1);
        Marshal.Copy(bytes, 0, (global::System.IntPtr)ansi, bytes.Length);
        ansi[bytes.Length] = 0;
        return ansi;
    }

    internal static unsafe ushort* AnsiToBstr(sbyte* p0)
    {
        if (p0 == null)
        {
            return null;
        }
        string text = new string(p0);
        fixed (char* chars = text)
        {
            return SysAllocStringByteLen((sbyte*)chars, (uint)text.Length * 2);
        }
    }
}
