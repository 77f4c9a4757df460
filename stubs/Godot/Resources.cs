// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// Resources: themes, style boxes and fonts keep their settings; images are real, decoded, resized and
// encoded with SkiaSharp (PNG, JPEG, WebP).
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace Godot;

public partial class Theme : Resource
{
    private readonly Dictionary<string, object> _items = new();
    private readonly Dictionary<string, string> _variations = new();

    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public void SetTypeVariation(StringName themeType, StringName baseType) => _variations[themeType] = baseType;
    public void SetColor(StringName name, StringName themeType, Color color) => _items[$"color/{themeType}/{name}"] = color;
    public void SetFont(StringName name, StringName themeType, Font font) => _items[$"font/{themeType}/{name}"] = font;
    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _items[$"font_size/{themeType}/{name}"] = fontSize;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[$"stylebox/{themeType}/{name}"] = texture;
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }

    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
    public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = Colors.Black;
    public int Thickness { get; set; } = 1;
}

public partial class Font : Resource { }

public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = System.Array.Empty<string>();
    public int FontWeight { get; set; } = 400;
}

public partial class Texture2D : Resource
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
}

public partial class ImageTexture : Texture2D
{
    private Image _image;
    public static ImageTexture CreateFromImage(Image image) => image == null || image.IsEmpty() ? null : new ImageTexture { _image = image };
    public override int GetWidth() => _image.GetWidth();
    public override int GetHeight() => _image.GetHeight();
}

public partial class Image : Resource
{
    public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }
    public enum AlphaMode { None, Bit, Blend }

    private SKBitmap _bitmap;

    internal static Image Blank(int width, int height)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        bitmap.Erase(SKColors.White);
        return new Image { _bitmap = bitmap };
    }

    public int GetWidth() => _bitmap?.Width ?? 0;
    public int GetHeight() => _bitmap?.Height ?? 0;
    public bool IsEmpty() => _bitmap == null || _bitmap.Width == 0 || _bitmap.Height == 0;

    public static Image LoadFromFile(string path)
    {
        var image = new Image();
        try { return image.Load(File.ReadAllBytes(ProjectSettings.GlobalizePath(path))) == Error.Ok ? image : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private Error Load(byte[] buffer)
    {
        using var codec = buffer == null || buffer.Length == 0 ? null : SKCodec.Create(new MemoryStream(buffer));
        var bitmap = codec == null ? null : SKBitmap.Decode(codec);
        if (bitmap == null) return Error.FileCorrupt;
        _bitmap = bitmap;
        return Error.Ok;
    }

    /// <summary>
    /// All three loaders share one decoder in this stub, so each accepts any format SkiaSharp can
    /// decode, a JPEG passed to the PNG loader included. In Godot, each loader fails on data in
    /// another format.
    /// </summary>
    public Error LoadPngFromBuffer(byte[] buffer) => Load(buffer);
    public Error LoadJpgFromBuffer(byte[] buffer) => Load(buffer);
    public Error LoadWebpFromBuffer(byte[] buffer) => Load(buffer);

    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        if (IsEmpty()) return;
        // Lanczos falls back to Mitchell cubic sampling and Trilinear to plain linear sampling
        // here, so results differ from Godot's own filters.
        var sampling = interpolation switch
        {
            Interpolation.Nearest => new SKSamplingOptions(SKFilterMode.Nearest),
            Interpolation.Cubic or Interpolation.Lanczos => new SKSamplingOptions(SKCubicResampler.Mitchell),
            _ => new SKSamplingOptions(SKFilterMode.Linear),
        };
        var resized = _bitmap.Resize(new SKImageInfo(width, height, _bitmap.ColorType, _bitmap.AlphaType), sampling);
        if (resized != null) _bitmap = resized;
    }

    public AlphaMode DetectAlpha()
    {
        if (IsEmpty() || _bitmap.AlphaType == SKAlphaType.Opaque) return AlphaMode.None;
        var mode = AlphaMode.None;
        foreach (var pixel in _bitmap.Pixels)
        {
            if (pixel.Alpha == 255) continue;
            if (pixel.Alpha != 0) return AlphaMode.Blend;
            mode = AlphaMode.Bit;
        }
        return mode;
    }

    private byte[] Encode(SKEncodedImageFormat format, int quality)
    {
        if (IsEmpty()) return System.Array.Empty<byte>();
        using var data = _bitmap.Encode(format, quality);
        return data?.ToArray() ?? System.Array.Empty<byte>();
    }

    public byte[] SavePngToBuffer() => Encode(SKEncodedImageFormat.Png, 100);
    public byte[] SaveJpgToBuffer(float quality = 0.75f) => Encode(SKEncodedImageFormat.Jpeg, (int)Math.Round(quality * 100));

    public Error SavePng(string path)
    {
        try
        {
            File.WriteAllBytes(ProjectSettings.GlobalizePath(path), SavePngToBuffer());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
    }
}
