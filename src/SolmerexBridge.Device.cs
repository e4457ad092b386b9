using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;

namespace Solmerex.Player;

/// <summary>
/// The bridge's device and hardware methods, each answering in the shape the shim seeds or
/// expects. What a generic Windows box has no control path for answers false.
/// </summary>
internal sealed partial class SolmerexBridge
{
    /// <summary>Set by requestFullScreenCapture: captures then grab the whole desktop, not the frame.</summary>
    private bool _fullScreenCapture;

    private async Task<JsonNode?> InvokeDeviceAsync(string method, JsonArray args)
    {
        switch (method)
        {
            case "getIdentity":
                return await Task.Run(() => MachineFacts.Identity(_bundles.ActiveCoreVersion() ?? MainWindow.ShellVersion(), WebView2Version()));
            case "getResources": return await Task.Run(() => MachineFacts.Resources(PlayerPaths.StateRoot));
            case "getConnection": return await Task.Run(() => NetworkFacts.Snapshot(NetworkFacts.TryValidated()));
            case "getDisplay": return Display();
            case "getCaptureCapability":
                return new JsonObject { ["available"] = true, ["granted"] = true, ["mode"] = _fullScreenCapture ? "full-screen" : "webview" };
            case "requestFullScreenCapture": _fullScreenCapture = true; return true;
            case "captureScreenshot": return await CaptureAsync();
            case "setVolume": return SetAudio(v => v.MasterVolumeLevelScalar = Math.Clamp((int)Number(args, 0), 0, 100) / 100f);
            case "setMute": return SetAudio(v => v.Mute = Flag(args, 0));
            case "setDisplayPower":
            case "cecPower": return DisplayPower(Flag(args, 0));
            case "reboot": return await RebootAsync();
            case "clearCache":
                await _webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);
                return true;
            case "setBrightness":
            case "setInput":
            case "sendRs232":
            case "setNetworkProxy": return false;
            default: return null;
        }
    }

    /// <summary>The primary display as Windows reports it: its mode in pixels and its rotation.</summary>
    private static JsonObject Display()
    {
        var display = new JsonObject
        {
            ["hdmiConnected"] = null, ["manufacturer"] = null, ["model"] = null, ["nativeResolution"] = null,
            ["rotation"] = null, ["windowAngle"] = null, ["cssRotation"] = null,
        };
        var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref mode))
        {
            display["nativeResolution"] = $"{mode.dmPelsWidth}x{mode.dmPelsHeight}";
            display["rotation"] = mode.dmDisplayOrientation * 90;
        }
        return display;
    }

    private async Task<JsonNode?> CaptureAsync()
    {
        byte[] jpeg = Array.Empty<byte>();
        try
        {
            if (_fullScreenCapture) jpeg = CaptureDesktop();
            else
            {
                using var stream = new MemoryStream();
                await _webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, stream);
                jpeg = stream.ToArray();
            }
            var frame = BitmapDecoder.Create(new MemoryStream(jpeg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            return new JsonObject { ["b64"] = Convert.ToBase64String(jpeg), ["width"] = frame.PixelWidth, ["height"] = frame.PixelHeight };
        }
        catch
        {
            return new JsonObject { ["b64"] = "", ["width"] = 0, ["height"] = 0 };
        }
    }

    /// <summary>The whole virtual desktop through GDI, as JPEG.</summary>
    private static byte[] CaptureDesktop()
    {
        int x = GetSystemMetrics(SM_XVIRTUALSCREEN), y = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int width = GetSystemMetrics(SM_CXVIRTUALSCREEN), height = GetSystemMetrics(SM_CYVIRTUALSCREEN);
        IntPtr screen = GetDC(IntPtr.Zero);
        IntPtr memory = CreateCompatibleDC(screen);
        IntPtr bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            IntPtr previous = SelectObject(memory, bitmap);
            BitBlt(memory, 0, 0, width, height, screen, x, y, SRCCOPY | CAPTUREBLT);
            SelectObject(memory, previous);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>The default output device's endpoint volume through CoreAudio; true when applied.</summary>
    private static bool SetAudio(Action<AudioEndpointVolume> apply)
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            using var device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            apply(device.AudioEndpointVolume);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Windows' monitor-power system command: -1 turns the display on, 2 off. A generic
    /// Windows box has no CEC bus, so cecPower drives the same command.</summary>
    private bool DisplayPower(bool on)
    {
        var window = Window.GetWindow(_webView);
        if (window == null) return false;
        var hwnd = new WindowInteropHelper(window).Handle;
        return hwnd != IntPtr.Zero && PostMessage(hwnd, KioskCloseGuard.WM_SYSCOMMAND, (IntPtr)SC_MONITORPOWER, (IntPtr)(on ? -1 : 2));
    }

    /// <summary>Restarts Windows after the same beacon as a deliberate exit.</summary>
    private async Task<JsonNode?> RebootAsync()
    {
        await BeaconAsync("reboot");
        KioskCloseGuard.AllowClose();
        Process.Start(new ProcessStartInfo("shutdown.exe", $"/r /t 5 /c \"{BuildBrand.ProductName} restart requested by the server\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        return true;
    }

    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int SC_MONITORPOWER = 0xF170;
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    private const int SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, int rop);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
}
