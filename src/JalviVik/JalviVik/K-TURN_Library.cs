/*
 * Declares delegate signatures that take ushort values and SimplSharpString text from the Crestron
 * SimplSharp library.
 */
using Crestron.SimplSharp;

namespace JalviVik
{
    public delegate void NoArgsDelegate();
    public delegate void IntegerDelegate(ushort value);
    public delegate void IntegerIntegerStringDelegate(ushort valueA, ushort valueB, SimplSharpString data);
    public delegate void StringIntegerDelegate(SimplSharpString data, ushort value);
    /// <summary>
    /// Passes only text, despite the parameter name.
    /// </summary>
    public delegate void MessageDelegate(SimplSharpString exception);
}
