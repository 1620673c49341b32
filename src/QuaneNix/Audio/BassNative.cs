/*
 * Declares the native entry points and constants of the BASS library and its encoder add-ons (MP3,
 * AAC, OGG, Opus), used to feed a stream into an encoder and push it to a streaming server. The
 * imports follow the library's usual sequence: BASS_Init and BASS_StreamCreate make a channel, a
 * *_Start call attaches an encoder, CastInit connects it, and CastSetTitle updates titles. The
 * cast wrappers pass text as null-terminated UTF-8 buffers. A failed call's BASS_ErrorGetCode
 * value goes to GetTurkishErrorMessage for a user-facing Turkish message.
 */
using System;
using System.Runtime.InteropServices;

namespace QuaneNix.Audio;

public static class BassNative
{
    // Flags
    public const uint BASS_SAMPLE_MONO = 2, BASS_SAMPLE_FLOAT = 256, BASS_STREAM_DECODE = 0x200000, BASS_UNICODE = 0x80000000;
    /// <summary>
    /// Option ids for BASS_SetConfig; the ENCODE_* ones configure the encoder add-on through that
    /// same core call.
    /// </summary>
    public const uint BASS_CONFIG_NET_TIMEOUT = 16, BASS_CONFIG_ENCODE_PRIORITY = 0x10300, BASS_CONFIG_ENCODE_QUEUE = 0x10301, BASS_CONFIG_ENCODE_CAST_TIMEOUT = 0x10310;
    public const uint BASS_ENCODE_NOHEAD = 1, BASS_ENCODE_FP_16BIT = 4, BASS_ENCODE_PAUSE = 32, BASS_ENCODE_PCM = 64, BASS_ENCODE_MONO = 256, BASS_ENCODE_QUEUE = 512;
    public const uint BASS_ENCODE_CAST_NOLIMIT = 4096, BASS_ENCODE_LIMIT = 8192, BASS_ENCODE_AUTOFREE = 262144;
    public const uint BASS_ENCODE_CAST_PUBLIC = 1, BASS_ENCODE_CAST_PUT = 2, BASS_ENCODE_CAST_SSL = 4;
    /// <summary>
    /// Selectors for BASS_Encode_GetCount: bytes fed in, bytes produced, bytes sent to the server,
    /// or bytes waiting in the queue.
    /// </summary>
    public const uint BASS_ENCODE_COUNT_IN = 0, BASS_ENCODE_COUNT_OUT = 1, BASS_ENCODE_COUNT_CAST = 2, BASS_ENCODE_COUNT_QUEUE = 3;
    public const uint BASS_ACTIVE_STOPPED = 0, BASS_ACTIVE_PLAYING = 1;
    /// <summary>
    /// Status values delivered to EncodeNotifyProc: the low ones report a dead encoder or cast
    /// connection, the 0x1000x ones a cast timeout, a full queue or the encoder being freed.
    /// </summary>
    public const uint BASS_ENCODE_NOTIFY_ENCODER = 1, BASS_ENCODE_NOTIFY_CAST = 2, BASS_ENCODE_NOTIFY_CAST_TIMEOUT = 0x10000, BASS_ENCODE_NOTIFY_QUEUE_FULL = 0x10001, BASS_ENCODE_NOTIFY_FREE = 0x10002;

    // Codes
    public const int BASS_OK = 0, BASS_ERROR_MEM = 1, BASS_ERROR_FILEOPEN = 2, BASS_ERROR_HANDLE = 5, BASS_ERROR_FORMAT = 6;
    public const int BASS_ERROR_ALREADY = 14, BASS_ERROR_ILLPARAM = 20, BASS_ERROR_TIMEOUT = 40, BASS_ERROR_BUSY = 46, BASS_ERROR_SSL = 49, BASS_ERROR_CAST_DENIED = 2100, BASS_ERROR_SERVER_CERT = 2101;

    // MIME strings
    public const string MIME_MP3 = "audio/mpeg", MIME_OGG = "audio/ogg", MIME_AAC = "audio/aacp";

    /// <summary>
    /// Passed as the proc of BASS_StreamCreate, a zero pointer asks for a dummy stream with no
    /// callback.
    /// </summary>
    public static readonly IntPtr STREAMPROC_DUMMY = IntPtr.Zero;
    // DLL Imports
    [DllImport("bass.dll")] public static extern bool BASS_Init(int device, uint freq, uint flags, IntPtr win, IntPtr dsguid);
    [DllImport("bass.dll")] public static extern bool BASS_Free();
    [DllImport("bass.dll")] public static extern int BASS_ErrorGetCode();
    [DllImport("bass.dll")] public static extern bool BASS_SetConfig(uint option, uint value);
    [DllImport("bass.dll")] public static extern uint BASS_StreamCreate(uint freq, uint chans, uint flags, IntPtr proc, IntPtr user);
    [DllImport("bass.dll")] public static extern bool BASS_StreamFree(uint handle);

    [DllImport("bassenc.dll")] public static extern bool BASS_Encode_Write(uint handle, IntPtr buffer, uint length);
    [DllImport("bassenc.dll")] public static extern bool BASS_Encode_Stop(uint handle);
    [DllImport("bassenc.dll")] public static extern uint BASS_Encode_IsActive(uint handle);
    [DllImport("bassenc.dll")] public static extern ulong BASS_Encode_GetCount(uint handle, uint count);
    
    /// <summary>
    /// The marshaller keeps the delegate alive only during this call, so the caller must hold a
    /// reference for as long as notifications can arrive.
    /// </summary>
    [DllImport("bassenc.dll")] public static extern bool BASS_Encode_SetNotify(uint handle, EncodeNotifyProc proc, IntPtr user);
    /// <summary>
    /// Byte arrays marshal as pointers to their first byte, so the UTF-8 text passes unchanged; a
    /// null array becomes a null pointer, which the wrappers use for omitted fields.
    /// </summary>
    [DllImport("bassenc.dll")] private static extern bool BASS_Encode_CastInit(uint handle, byte[] server, byte[] pass, byte[] content, byte[]? name, byte[]? url, byte[]? genre, byte[]? desc, byte[]? headers, uint bitrate, uint flags);
    [DllImport("bassenc.dll")] private static extern bool BASS_Encode_CastSetTitle(uint handle, byte[] title, byte[]? url);

    // Encoder Starters
    [DllImport("bassenc_mp3.dll", CharSet = CharSet.Unicode)] public static extern uint BASS_Encode_MP3_Start(uint handle, [MarshalAs(UnmanagedType.LPWStr)] string? options, uint flags, IntPtr proc, IntPtr user);
    /// <summary>
    /// Takes a managed callback instead of a raw pointer; the same delegate lifetime rule applies.
    /// </summary>
    [DllImport("bassenc_mp3.dll", CharSet = CharSet.Unicode)] public static extern uint BASS_Encode_MP3_Start(uint handle, [MarshalAs(UnmanagedType.LPWStr)] string? options, uint flags, EncodeProc proc, IntPtr user);
    [DllImport("bassenc_mp3.dll", CharSet = CharSet.Unicode)] public static extern uint BASS_Encode_MP3_StartFile(uint handle, [MarshalAs(UnmanagedType.LPWStr)] string? options, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string filename);
    [DllImport("bassenc_aac.dll", CharSet = CharSet.Unicode)] public static extern uint BASS_Encode_AAC_Start(uint handle, [MarshalAs(UnmanagedType.LPWStr)] string? options, uint flags, IntPtr proc, IntPtr user);
    [DllImport("bassenc_aac.dll", CharSet = CharSet.Unicode)] public static extern uint BASS_Encode_AAC_Start(uint handle, [MarshalAs(UnmanagedType.LPWStr)] string? options, uint flags, EncodeProc proc, IntPtr user);
    [DllImport("bassenc_ogg.dll", CharSet = CharSet.Unicode)] public static extern uint BASS_Encode_OGG_Start(uint handle, [MarshalAs(UnmanagedType.LPWStr)] string? options, uint flags, IntPtr proc, IntPtr user);
    [DllImport("bassenc_opus.dll", CharSet = CharSet.Unicode)] public static extern uint BASS_Encode_OPUS_Start(uint handle, [MarshalAs(UnmanagedType.LPWStr)] string? options, uint flags, IntPtr proc, IntPtr user);

    // Delegates
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] public delegate void EncodeNotifyProc(uint handle, uint status, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] public delegate void EncodeProc(uint handle, uint channel, IntPtr buffer, uint length, IntPtr user);

    /// <summary>
    /// Returns the text's UTF-8 bytes plus a trailing zero; null or empty gives the lone
    /// terminator. "şarkı" has 5 chars but 7 UTF-8 bytes, so the array is 8 long.
    /// </summary>
    private static byte[] ToUtf8NullTerminated(string text)
    {
        if (string.IsNullOrEmpty(text)) return new byte[] { 0 };
        var count = System.Text.Encoding.UTF8.GetByteCount(text);
        var bytes = new byte[count + 1];
        System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
        bytes[count] = 0;
        return bytes;
    }

    /// <summary>
    /// Server, password and MIME type are always sent, blank ones as a lone terminator; null, empty
    /// or whitespace name, url, genre, description or headers become null pointers.
    /// </summary>
    public static bool CastInit(uint handle, string server, string pass, string contentMime, string name, string url, string genre, string desc, string headers, uint bitrate, uint flags)
    {
        return BASS_Encode_CastInit(handle, ToUtf8NullTerminated(server), ToUtf8NullTerminated(pass), ToUtf8NullTerminated(contentMime),
            string.IsNullOrWhiteSpace(name) ? null : ToUtf8NullTerminated(name),
            string.IsNullOrWhiteSpace(url) ? null : ToUtf8NullTerminated(url),
            string.IsNullOrWhiteSpace(genre) ? null : ToUtf8NullTerminated(genre),
            string.IsNullOrWhiteSpace(desc) ? null : ToUtf8NullTerminated(desc),
            string.IsNullOrWhiteSpace(headers) ? null : ToUtf8NullTerminated(headers), bitrate, flags);
    }

    /// <summary>
    /// The title is always sent, even empty; a blank url becomes a null pointer.
    /// </summary>
    public static bool CastSetTitle(uint handle, string title, string? url = null)
    {
        return BASS_Encode_CastSetTitle(handle, ToUtf8NullTerminated(title), string.IsNullOrWhiteSpace(url) ? null : ToUtf8NullTerminated(url));
    }

    /// <summary>
    /// Codes without an entry, such as BASS_ERROR_HANDLE, fall to the last arm and give "BASS Hata
    /// Kodu: 5".
    /// </summary>
    public static string GetTurkishErrorMessage(int errorCode)
    {
        return errorCode switch
        {
            BASS_OK => "Başarılı",
            BASS_ERROR_FILEOPEN => "Sunucuya bağlanılamadı (IP veya Port erişilemiyor)",
            BASS_ERROR_TIMEOUT => "Sunucu yanıt vermedi (Bağlantı zaman aşımı)",
            BASS_ERROR_CAST_DENIED => "Şifre veya kullanıcı adı hatalı (Erişim reddedildi)",
            BASS_ERROR_BUSY => "Sunucuda başka bir yayın kaynağı (DJ/Encoder) zaten bağlı",
            BASS_ERROR_ILLPARAM => "Geçersiz sunucu adresi, port veya parametre",
            BASS_ERROR_SSL => "SSL/TLS kütüphanesi başlatılamadı",
            BASS_ERROR_SERVER_CERT => "Sunucu SSL sertifikası geçersiz",
            BASS_ERROR_FORMAT => "Ses formatı veya bitrate bu kodek ile uyumsuz",
            BASS_ERROR_ALREADY => "Bu encoder zaten bağlı",
            _ => $"BASS Hata Kodu: {errorCode}"
        };
    }
}
