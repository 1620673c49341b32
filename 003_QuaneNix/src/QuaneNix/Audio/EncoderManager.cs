using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using QuaneNix.Models;

namespace QuaneNix.Audio;

public enum EncoderConnectionState
{
    Stopped,
    Connecting,
    Connected,
    Reconnecting,
    Error
}
