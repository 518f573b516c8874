// Stand-in for LibVLCSharp.WinForms.VideoView: the LibVLCSharp.WinForms package is not served
// here, so this small control does its one job. Assigning a MediaPlayer hands the control's
// native window to LibVLC as the video output — MediaPlayer.Hwnd on Windows, MediaPlayer.XWindow
// under X11, where a Mono WinForms Handle is the X window id — as soon as the handle exists, and
// takes it back when the player is replaced, the handle is destroyed or the control is disposed.
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer? _mediaPlayer;

    public VideoView()
    {
        BackColor = Color.Black;
    }

    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value)) return;
            Detach();
            _mediaPlayer = value;
            Attach();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Attach();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Detach();
        base.OnHandleDestroyed(e);
    }

    private void Attach()
    {
        if (_mediaPlayer is null || !IsHandleCreated) return;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            _mediaPlayer.Hwnd = Handle;
        else
            _mediaPlayer.XWindow = (uint)Handle.ToInt64();
    }

    private void Detach()
    {
        if (_mediaPlayer is null) return;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            _mediaPlayer.Hwnd = IntPtr.Zero;
        else
            _mediaPlayer.XWindow = 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Detach();
            _mediaPlayer = null;
        }
        base.Dispose(disposing);
    }
}
