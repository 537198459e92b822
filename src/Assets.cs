using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace RoboCopyUI;

/// <summary>
/// Outline icons embedded as PNG resources, rendered at any size with
/// high-quality interpolation.
/// </summary>
public static class Assets
{
    private static readonly Dictionary<string, Image> _cache = new();

    /// <summary>
    /// Icon bitmap at exactly px x px. Cached per (name, size).
    /// </summary>
    public static Image Get(string name, int px)
    {
        // The key joins name and size, so "copy" at 16 and 32 become two entries, "copy@16" and
        // "copy@32".
        string key = name + "@" + px;
        if (_cache.TryGetValue(key, out Image cached)) return cached;
        // A missing resource surfaces as FileNotFoundException carrying the name rather than a
        // null stream passed to FromStream.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".png")
                          ?? throw new FileNotFoundException(name))
        using (Image src = Image.FromStream(s))
        {
            var bmp = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, px, px));
            }
            // Cached bitmaps stay alive for the whole process and are shared, so callers must not
            // dispose them.
            _cache[key] = bmp;
            return bmp;
        }
    }

    private static Icon _appIcon;
    /// <summary>
    /// The application icon from the embedded .ico, falling back to the
    /// executable's associated icon.
    /// </summary>
    public static Icon AppIcon()
    {
        if (_appIcon != null) return _appIcon;
        try
        {
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            // Any failure here, including a null stream when the resource is absent, lands in the
            // catch and uses the fallback.
            _appIcon = new Icon(s);
        }
        catch
        {
            _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        return _appIcon;
    }
    /// <summary>The app icon at the requested pixel size (best size in the .ico).
    /// Falls back to the unsized icon if that fails.</summary>
    public static Icon AppIcon(int px)
    {
        // The Icon(Icon, width, height) constructor picks the closest size stored in the .ico; any
        // failure returns the unsized icon instead of throwing.
        try { return new Icon(AppIcon(), px, px); }
        catch { return AppIcon(); }
    }

    /// <summary>Scale a 96-dpi pixel size by the control's DPI, never below 12.</summary>
    public static int Dpi(Control c, int px96 = 18)
        => Math.Max(12, (int)Math.Round(px96 * (Type.GetType("Mono.Runtime") == null ? DeviceDpi(c) : 96) / 96.0));

    // Mono's Windows Forms has no DeviceDpi and fails any method that names it (under Mono: 96 dpi).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int DeviceDpi(Control c) => c.DeviceDpi;
}
