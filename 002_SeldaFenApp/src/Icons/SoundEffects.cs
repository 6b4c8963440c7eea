using System.IO;
using System.Media;
using System.Reflection;

namespace Icons;

/// <summary>Âm thanh UI: SendOK khi ghi LED thành công, Fail khi thất bại.</summary>
internal static class SoundEffects
{
    private static readonly SoundPlayer? _sendOk = Load("SendOK.wav");
    private static readonly SoundPlayer? _fail = Load("Fail.wav");

    /// <summary>Phát SendOK khi gửi thành công.</summary>
    public static void PlaySendOk()
    {
        // Playback errors are swallowed, so a broken sound never affects the caller; an unloaded
        // sound is a no-op.
        try { _sendOk?.Play(); } catch { }
    }

    /// <summary>Phát Fail khi thất bại.</summary>
    public static void PlayFail()
    {
        try { _fail?.Play(); } catch { }
    }

    private static SoundPlayer? Load(string resource)
    {
        try
        {
            using var s = typeof(SoundEffects).Assembly.GetManifestResourceStream(resource);
            if (s == null) return null;
            // Copied into a MemoryStream the player keeps, because the resource stream is disposed
            // when Load returns.
            var ms = new MemoryStream();
            s.CopyTo(ms);
            ms.Position = 0;
            var p = new SoundPlayer(ms);
            p.Load();
            return p;
        }
        catch { return null; }
    }
}
