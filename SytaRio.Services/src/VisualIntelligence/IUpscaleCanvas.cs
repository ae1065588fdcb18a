using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// 超分目标画布（ADR-0012 超大图链路）。
/// 生命周期：1) FinalizeCanvasAsync 创建 → 2) RowsStream 按行执行毛玻璃指导 + Blend 写入 → 3) Save 落盘 → 4) Dispose。
/// 消费方通过 <see cref="Row"/> 拿到目标行指针，写完后调 <see cref="Save"/> 保存；
/// 实现决定是内存 Raster（小图）还是 OpenCvSharp.Mat（大图直通编码 / 低内存 tiled 通用编码）。
/// </summary>
internal interface IUpscaleCanvas : IDisposable
{
    /// <summary>
    /// Width and Height are in target canvas pixels, so Row accepts y from 0 to Height minus 1.
    /// </summary>
    int Width { get; }
    int Height { get; }

    /// <summary>取第 y 行的像素跨度（y 以目标画布坐标计）。可写，由调用方直接填充 Blend 结果。</summary>
    Span<Rgb24> Row(int y);

    /// <summary>落盘编码保存：Raster 实例直通 / OpenCvCanvas 临时 PNG 直通编码 / LowMemory 按行走 OpenCv 编码。</summary>
    void Save(string path, IImageEncoder encoder);
}
