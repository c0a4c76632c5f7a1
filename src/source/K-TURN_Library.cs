using System.Security.Cryptography;

using Crestron.SimplSharp;
using Crestron.SimplSharpPro.DeviceSupport;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.CrestronWebSocketClient;

using Newtonsoft.Json;

namespace JalviVik
{
    public delegate void NoArgsDelegate();
    public delegate void IntegerDelegate(ushort value);
    public delegate void IntegerIntegerStringDelegate(ushort valueA, ushort valueB, SimplSharpString data);
    public delegate void StringIntegerDelegate(SimplSharpString data, ushort value);
    public delegate void MessageDelegate(SimplSharpString exception);
}
