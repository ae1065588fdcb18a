/*
 * Turns detected faces, given as normalized boxes and landmark points, into single-channel
 * black/white masks sized to the current image. One mask fills each face box, and the other fills
 * ellipses over the eyes, brows, mouth and nose. ToPixelRect maps normalized boxes to pixels and
 * passes them through ClipRect, which keeps each ROI inside the image. TouchesMask uses the same
 * clipping before measuring how much of a rectangle the protected mask covers. Ellipse sizes scale
 * with the face box in pixels, with fixed minimums so small faces still get protection.
 */
using SytaRio.Core.Models;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// 皮肤修图的几何工具：负责把人脸/器官坐标转换为局部修图 ROI 和受保护区域。
///
/// <para>
/// 皮肤修图本质上不应该改变图像的绝对文件尺寸，而是在用户提交的当前图像坐标系内
/// 计算人脸候选区域，并把眼、眉、口、鼻等高频细节区域排除出平滑处理范围。
/// </para>
/// </summary>
internal static class SkinRetouchGeometry
{
    /// <summary>
    /// 生成当前进程图像中的人脸候选掩码。
    ///
    /// <para>
    /// 使用人脸框是安全的下限：即便皮肤分割不完整，平滑效果也仍被限制在这个已知人脸区域内。
    /// </para>
    /// </summary>
    public static Mat CreateFaceMask(Size size, IReadOnlyList<VisualDetectedFace> faces)
    {
        // Starts all black so pixels outside the face boxes stay zero; overlapping boxes simply
        // merge into one white area.
        var mask = new Mat(size, MatType.CV_8UC1, Scalar.Black);
        foreach (var face in faces)
        {
            var rect = ToPixelRect(face.BoundingBox, size.Width, size.Height, expand: 0f);
            // An empty face box comes back as a zero-size default Rect and is skipped, so nothing
            // is drawn for it.
            if (rect.Width <= 0 || rect.Height <= 0) continue;
            // Thickness -1 fills the rectangle instead of outlining it.
            Cv2.Rectangle(mask, rect, Scalar.White, -1);
        }

        return mask;
    }

    /// <summary>
    /// 生成需要显式保护的面部细节掩码。
    ///
    /// <para>
    /// 这里不承诺完整眼口鼻分割，而是用人脸框、眼睛点、口角点和鼻尖点组成稳定保护图层。
    /// </para>
    /// </summary>
    public static Mat CreateProtectedFeatureMask(Size size, IReadOnlyList<VisualDetectedFace> faces)
    {
        var mask = new Mat(size, MatType.CV_8UC1, Scalar.Black);
        foreach (var face in faces)
        {
            var faceRect = ToPixelRect(face.BoundingBox, size.Width, size.Height, expand: 0f);
            // Landmarks are skipped for faces with an empty box, since every feature size here is
            // derived from the box in pixels.
            if (faceRect.Width <= 0 || faceRect.Height <= 0) continue;

            ProtectEyeAndBrow(mask, face.LeftEye, faceRect, size);
            ProtectEyeAndBrow(mask, face.RightEye, faceRect, size);
            ProtectMouth(mask, face, faceRect, size);
            ProtectNose(mask, face.NoseTip, faceRect, size);
        }

        return mask;
    }

    /// <summary>
    /// 把归一化矩形转换为当前图像坐标系内的 OpenCV Rect。
    /// </summary>
    public static Rect ToPixelRect(NormalizedRect rect, int width, int height, float expand)
    {
        // An empty normalized rect yields a zero-size default Rect, which callers treat as nothing
        // to process.
        if (rect.IsEmpty) return default;
        // expand is in normalized units and grows each side, and clamping to 0..1 keeps edges
        // inside the image; e.g. X=0.9, Width=0.2, expand 0.05 gives left 0.85 and right clamped
        // to 1.
        var left = Math.Clamp(rect.X - expand, 0f, 1f);
        var top = Math.Clamp(rect.Y - expand, 0f, 1f);
        var right = Math.Clamp(rect.Right + expand, 0f, 1f);
        var bottom = Math.Clamp(rect.Bottom + expand, 0f, 1f);
        var x = (int)Math.Round(left * width);
        var y = (int)Math.Round(top * height);
        // Width and height are at least one pixel, so a tiny non-empty box still maps to a real
        // ROI: width 0.0005 on 500 px rounds to 0 and becomes 1.
        var w = Math.Max(1, (int)Math.Round((right - left) * width));
        var h = Math.Max(1, (int)Math.Round((bottom - top) * height));
        // Clipping catches rounding that pushes x+w past the image edge.
        return ClipRect(new Rect(x, y, w, h), width, height);
    }

    /// <summary>
    /// 把当前图像坐标系内的像素矩形转换回归一化矩形，供预览 Overlay 使用。
    /// </summary>
    public static NormalizedRect ToNormalizedRect(Rect rect, int width, int height)
    {
        // Dividing by at least 1 avoids division by zero for zero-size images, and each component
        // is clamped to 0..1.
        return new NormalizedRect
        {
            X = Math.Clamp((float)rect.X / Math.Max(1, width), 0f, 1f),
            Y = Math.Clamp((float)rect.Y / Math.Max(1, height), 0f, 1f),
            Width = Math.Clamp((float)rect.Width / Math.Max(1, width), 0f, 1f),
            Height = Math.Clamp((float)rect.Height / Math.Max(1, height), 0f, 1f)
        };
    }

    /// <summary>
    /// 确保 ROI 与图像像素边界一致，避免极端缩放或检测框越界导致 OpenCV 抛异常。
    /// </summary>
    public static Rect ClipRect(Rect rect, int width, int height)
    {
        // Empty rectangles or images give a zero-size Rect, which callers check instead of letting
        // OpenCV throw.
        if (rect.Width <= 0 || rect.Height <= 0 || width <= 0 || height <= 0) return default;
        // Left and top stop at the last pixel index, while right and bottom may equal the image
        // size because they are exclusive; Rect(-10, 5, 30, 20) in 100x100 becomes Rect(0, 5, 20,
        // 20).
        var left = Math.Clamp(rect.X, 0, Math.Max(0, width - 1));
        var top = Math.Clamp(rect.Y, 0, Math.Max(0, height - 1));
        var right = Math.Clamp(rect.Right, 0, width);
        var bottom = Math.Clamp(rect.Bottom, 0, height);
        return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// 判断矩形是否与受保护掩码产生足够重叠。若高频细节占比过高，就直接跳过该组件。
    /// </summary>
    public static bool TouchesMask(Mat mask, Rect rect, double ratioThreshold)
    {
        var clipped = ClipRect(rect, mask.Width, mask.Height);
        // A rectangle that clips to nothing counts as touching, so the component is skipped.
        if (clipped.Width <= 0 || clipped.Height <= 0) return true;
        // The submask is an OpenCV ROI header over the mask's pixels and is disposed when the
        // method returns.
        using var submask = new Mat(mask, clipped);
        var nonZero = Cv2.CountNonZero(submask);
        var total = Math.Max(1, clipped.Width * clipped.Height);
        // The comparison is strictly greater: with threshold 0.3, a 10x10 rect with 30 protected
        // pixels does not count, but 31 does.
        return (double)nonZero / total > ratioThreshold;
    }

    private static void ProtectEyeAndBrow(Mat mask, NormalizedPoint? eye, Rect faceRect, Size imageSize)
    {
        if (eye is null) return;
        // The eye ellipse is centered on the landmark, with half-axes of 15% of face width and 7%
        // of face height, at least 8 and 5 px.
        var center = ToPixelPoint(eye, imageSize.Width, imageSize.Height);
        var eyeSize = new Size(
            Math.Max(8, (int)Math.Round(faceRect.Width * 0.15)),
            Math.Max(5, (int)Math.Round(faceRect.Height * 0.07)));
        Cv2.Ellipse(mask, center, eyeSize, 0, 0, 360, Scalar.White, -1);

        // The brow ellipse sits 8% of the face height above the eye and is clamped to the image
        // rows; face height 200 lifts it 16 px, and an eye at y=10 clamps to 0.
        var browCenter = new Point(center.X, Math.Clamp(center.Y - (int)Math.Round(faceRect.Height * 0.08), 0, Math.Max(0, imageSize.Height - 1)));
        var browSize = new Size(
            Math.Max(10, (int)Math.Round(faceRect.Width * 0.20)),
            Math.Max(5, (int)Math.Round(faceRect.Height * 0.06)));
        Cv2.Ellipse(mask, browCenter, browSize, 0, 0, 360, Scalar.White, -1);
    }

    private static void ProtectMouth(Mat mask, VisualDetectedFace face, Rect faceRect, Size imageSize)
    {
        // Both mouth corners are needed to place the ellipse; if either is missing, the mouth is
        // left unprotected.
        if (face.MouthLeft is null || face.MouthRight is null) return;
        var left = ToPixelPoint(face.MouthLeft, imageSize.Width, imageSize.Height);
        var right = ToPixelPoint(face.MouthRight, imageSize.Width, imageSize.Height);
        // The center is the integer midpoint of the corners, and the ellipse stays horizontal
        // whatever the mouth's tilt.
        var center = new Point((left.X + right.X) / 2, (left.Y + right.Y) / 2);
        var size = new Size(
            Math.Max(10, (int)Math.Round(faceRect.Width * 0.20)),
            Math.Max(5, (int)Math.Round(faceRect.Height * 0.08)));
        Cv2.Ellipse(mask, center, size, 0, 0, 360, Scalar.White, -1);
    }

    private static void ProtectNose(Mat mask, NormalizedPoint? noseTip, Rect faceRect, Size imageSize)
    {
        if (noseTip is null) return;
        var center = ToPixelPoint(noseTip, imageSize.Width, imageSize.Height);
        var size = new Size(
            Math.Max(6, (int)Math.Round(faceRect.Width * 0.08)),
            Math.Max(6, (int)Math.Round(faceRect.Height * 0.07)));
        Cv2.Ellipse(mask, center, size, 0, 0, 360, Scalar.White, -1);
    }

    private static Point ToPixelPoint(NormalizedPoint point, int width, int height)
    {
        if (point is null) return default;
        // Clamping to the last index keeps edge landmarks inside the image: X=1.0 on width 640
        // lands on 639.
        return new Point(
            Math.Clamp((int)Math.Round(point.X * width), 0, Math.Max(0, width - 1)),
            Math.Clamp((int)Math.Round(point.Y * height), 0, Math.Max(0, height - 1)));
    }
}
