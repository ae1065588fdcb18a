namespace SytaRio.Core.Models;

/// <summary>
/// ImageMagick 从一帧里读出来的摘要元数据，喂给确定性检查器。
/// 不持有图像数据——本来就打开不动。
/// </summary>
public sealed record TimelapseFrameDescriptor
{
    public required string FilePath { get; init; }

    /// <summary>编码后的宽（Orientation 改变 <see cref="DisplayWidth"/>）。</summary>
    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>EXIF Orientation 1–8；1 是未旋转。</summary>
    public int Orientation { get; init; }

    public string? ColorProfile { get; init; }

    public string? ColorProfileFingerprint { get; init; }

    public string? CameraModel { get; init; }

    public DateTime? TakenAt { get; init; }

    public bool IsRaw { get; init; }

    /// <summary>读出来的嵌入配置文件看着不靠谱就写这里。</summary>
    public string? ColorProfileProblem { get; init; }

    /// <summary>
    /// register 时怎么转到 sRGB 的（"from X via Lab"、"converted from X"、
    /// "assigned no profile (? ...)"）。appendSrgb 不改写缩略图文件，只改登记像素，
    /// 预览据此注明"显示的不是存盘字节"。
    /// </summary>
    public string? ColorConversion { get; init; }

    /// <summary>ImageMagick 打开都打不开。</summary>
    public string? ReadError { get; init; }

    /// <summary>
    /// A frame with a read error, or with a zero or negative width or height, counts as unreadable.
    /// </summary>
    public bool IsReadable => ReadError is null && Width > 0 && Height > 0;

    /// <summary>
    /// EXIF orientations 5 to 8 transpose the axes, so width and height swap on display.
    /// </summary>
    public bool IsRotated => Orientation is >= 5 and <= 8;

    /// <summary>
    /// Example: a 4000x3000 frame with Orientation 6 displays 3000 wide and 4000 high.
    /// </summary>
    public int DisplayWidth => IsRotated ? Height : Width;
    public int DisplayHeight => IsRotated ? Width : Height;
}
