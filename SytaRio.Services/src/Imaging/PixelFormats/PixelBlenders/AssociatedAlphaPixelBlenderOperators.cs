/*
 * Maps each pairing of a colour blend mode with a Porter-Duff composition to a readonly struct
 * whose static Invoke overloads pass their arguments unchanged to the method of the same name on
 * AssociatedAlphaPorterDuffFunctions. Each overload handles one data width. A Vector4 holds one
 * pixel's four float components, a Vector256<float> holds eight floats (two pixels), and a
 * Vector512<float> holds sixteen floats (four pixels). The structs declare no fields and keep no
 * state, so a caller can pick an operator by type and call its static members without creating an
 * instance. Every IsAssociatedAlpha property here returns true.
 */
using System.Numerics;
using System.Runtime.Intrinsics;

namespace SytaRio.Services.Imaging.PixelFormats.PixelBlenders;

/// <summary>
/// Defines the overlay fusion blender operators used for fusion per pixel layers with associated alpha.
/// </summary>
internal static partial class AssociatedAlphaPixelBlenderOperators
{
    // ── PixelColorBlendingMode.Saturation (SrcOut) ──
    public readonly partial struct SaturationSrcOut : IPixelBlenderOperator
    {
        /// <summary>
        /// Sends eight floats at a time to AssociatedAlphaPorterDuffFunctions.SaturationSrcOut. At
        /// four components per pixel, that is two pixels per call. Amount arrives as a Vector256 of
        /// the same width as the colours, not as a scalar, so the called function receives one
        /// amount value for each lane.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationSrcOut(background, source, amount);
        /// <summary>
        /// Handles sixteen floats, four pixels, per call and goes to the same SaturationSrcOut
        /// target as the 256-bit overload. Keeping both overloads on one target means a pixel gets
        /// the same result whichever width the caller uses.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationSrcOut(background, source, amount);
    }

    // ── PixelColorBlendingMode.Color (SrcOut) ──
    public readonly struct ColorSrcOut : IPixelBlenderOperator
    {
        /// <summary>
        /// Returns a constant true that can be read from the type alone. It marks the operands as
        /// associated alpha, where colour is already multiplied by alpha. For example, a straight
        /// pixel of red 1.0 at alpha 0.5 is held as (0.5, 0, 0, 0.5).
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar path for a single pixel. Background and source are each one four-component
        /// Vector4, and amount is a single float. All three go to
        /// AssociatedAlphaPorterDuffFunctions.ColorSrcOut with nothing altered in between.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorSrcOut(background, source, amount);
        /// <summary>
        /// Two-pixel vector path. Amount is a Vector256 rather than a float, matching the lane
        /// width of the colour arguments.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorSrcOut(background, source, amount);
        /// <summary>
        /// The widest path, with sixteen lanes. If this overload pointed at a different function
        /// from the Vector4 and Vector256 overloads, the result would depend on which width the
        /// caller happened to use.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorSrcOut(background, source, amount);
    }

    // ── PixelColorBlendingMode.Luminosity (SrcOut) ──
    public readonly struct LuminositySrcOut : IPixelBlenderOperator
    {
        /// <summary>
        /// Expression-bodied static property: it needs no instance and yields the same true on
        /// every read, like the other operators in this class.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Passes the background and source pixels to LuminositySrcOut. The struct adds no clamping
        /// or conversion of its own, so any range the result keeps comes from the called function.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LuminositySrcOut(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminositySrcOut(background, source, amount);
        /// <summary>
        /// Sixteen-float variant of the same LuminositySrcOut forwarding. The argument order stays
        /// background, source, amount at every width.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminositySrcOut(background, source, amount);
    }

    // ── PixelColorBlendingMode.Normal (Dest) ──
    public readonly struct NormalDest : IPixelBlenderOperator
    {
        /// <summary>
        /// Starts the Dest group of operators, which all report associated alpha in the same way as
        /// the SrcOut ones above.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to NormalDest. The overload takes a float amount, while the vector
        /// overloads below take an amount vector.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDest(background, source, amount);
        /// <summary>
        /// Four-pixel forward to NormalDest. The three overloads differ only in parameter types, so
        /// C# overload resolution picks the width from the argument types the caller passes.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Multiply (Dest) ──
    public readonly struct MultiplyDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to MultiplyDest. Because the struct holds no fields, nothing from earlier
        /// calls can influence this one.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDest(background, source, amount);
        /// <summary>
        /// Vector512 forward to MultiplyDest, with the same argument order as the narrower
        /// overloads.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Add (Dest) ──
    public readonly struct AddDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Single-pixel forward to AddDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.AddDest(background, source, amount);
        /// <summary>
        /// Two-pixel forward to AddDest. Each Vector256&lt;float&gt; spans two four-float pixels,
        /// so lanes 0 to 3 belong to the first pixel and lanes 4 to 7 to the second.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDest(background, source, amount);
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Subtract (Dest) ──
    public readonly struct SubtractDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to SubtractDest. The parameter called background is passed first and the
        /// source second, so swapping them at a call site changes which operand is treated as
        /// which.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDest(background, source, amount);
        /// <summary>
        /// Sixteen-lane forward to SubtractDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Screen (Dest) ──
    public readonly struct ScreenDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to ScreenDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDest(background, source, amount);
        /// <summary>
        /// Four-pixel forward to ScreenDest. Lanes 0 to 3, 4 to 7, 8 to 11 and 12 to 15 each hold
        /// one pixel's components.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Darken (Dest) ──
    public readonly struct DarkenDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to DarkenDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDest(background, source, amount);
        /// <summary>
        /// Vector512 forward to DarkenDest, at the same target as the Vector4 and Vector256
        /// overloads.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Lighten (Dest) ──
    public readonly struct LightenDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Single-pixel forward to LightenDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDest(background, source, amount);
        /// <summary>
        /// Sixteen-float forward to LightenDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Overlay (Dest) ──
    public readonly struct OverlayDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to OverlayDest. The struct's only job is to bind the name to this one
        /// function for all three widths.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDest(background, source, amount);
        /// <summary>
        /// Four-pixel forward to OverlayDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.HardLight (Dest) ──
    public readonly struct HardLightDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to HardLightDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDest(background, source, amount);
        /// <summary>
        /// Vector512 forward to HardLightDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.ColorDodge (Dest) ──
    public readonly struct ColorDodgeDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to ColorDodgeDest, with no local handling of zero or extreme values.
        /// Whatever the called function does with such inputs passes through unchanged.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDest(background, source, amount);
        /// <summary>
        /// Sixteen-lane forward to ColorDodgeDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.ColorBurn (Dest) ──
    public readonly struct ColorBurnDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to ColorBurnDest. As with ColorDodgeDest, this layer does not touch
        /// the inputs.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDest(background, source, amount);
        /// <summary>
        /// Four-pixel forward to ColorBurnDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.SoftLight (Dest) ──
    public readonly struct SoftLightDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to SoftLightDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDest(background, source, amount);
        /// <summary>
        /// Vector512 forward to SoftLightDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Difference (Dest) ──
    public readonly struct DifferenceDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to DifferenceDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDest(background, source, amount);
        /// <summary>
        /// Sixteen-float forward to DifferenceDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Exclusion (Dest) ──
    public readonly struct ExclusionDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to ExclusionDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDest(background, source, amount);
        /// <summary>
        /// Vector512 forward to ExclusionDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Hue (Dest) ──
    public readonly struct HueDest : IPixelBlenderOperator
    {
        /// <summary>
        /// Same constant true as the operators above. The Hue, Saturation, Color and Luminosity
        /// Dest structs that follow report it the same way.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to HueDest. The struct passes all four components through as they are
        /// and leaves any use of them to HueDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HueDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDest(background, source, amount);
        /// <summary>
        /// Four-pixel forward to HueDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Saturation (Dest) ──
    public readonly struct SaturationDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to SaturationDest. Unlike the partial SaturationSrcOut struct at the top,
        /// this struct declares all four members in one place.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDest(background, source, amount);
        /// <summary>
        /// Sixteen-lane forward to SaturationDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Color (Dest) ──
    public readonly struct ColorDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to ColorDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDest(background, source, amount);
        /// <summary>
        /// Vector512 forward to ColorDest.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Luminosity (Dest) ──
    public readonly struct LuminosityDest : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to LuminosityDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDest(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDest(background, source, amount);
        /// <summary>
        /// Four-pixel forward to LuminosityDest, which ends the Dest group.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDest(background, source, amount);
    }

    // ── PixelColorBlendingMode.Normal (DestAtop) ──
    public readonly struct NormalDestAtop : IPixelBlenderOperator
    {
        /// <summary>
        /// Starts the DestAtop group. These operators report associated alpha and forward their
        /// calls in the same way as the Dest group.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to NormalDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestAtop(background, source, amount);
        /// <summary>
        /// Four-pixel forward to NormalDestAtop, at the same target as the other two widths.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.Multiply (DestAtop) ──
    public readonly struct MultiplyDestAtop : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to MultiplyDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestAtop(background, source, amount);
        /// <summary>
        /// Vector512 forward to MultiplyDestAtop.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.Add (DestAtop) ──
    public readonly struct AddDestAtop : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to AddDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestAtop(background, source, amount);
        /// <summary>
        /// Sixteen-float forward to AddDestAtop.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.Subtract (DestAtop) ──
    public readonly struct SubtractDestAtop : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to SubtractDestAtop. The argument order matters here just as it does for
        /// SubtractDest.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestAtop(background, source, amount);
        /// <summary>
        /// Four-pixel forward to SubtractDestAtop.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.Screen (DestAtop) ──
    public readonly struct ScreenDestAtop : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to ScreenDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestAtop(background, source, amount);
        /// <summary>
        /// Vector512 forward to ScreenDestAtop.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.Darken (DestAtop) ──
    public readonly struct DarkenDestAtop : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to DarkenDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestAtop(background, source, amount);
        /// <summary>
        /// Sixteen-lane forward to DarkenDestAtop.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.Lighten (DestAtop) ──
    public readonly struct LightenDestAtop : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to LightenDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestAtop(background, source, amount);
        /// <summary>
        /// Four-pixel forward to LightenDestAtop.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.Overlay (DestAtop) ──
    public readonly struct OverlayDestAtop : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar forward to OverlayDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestAtop(background, source, amount);
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestAtop(background, source, amount);
        /// <summary>
        /// Vector512 forward to OverlayDestAtop.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestAtop(background, source, amount);
    }

    // ── PixelColorBlendingMode.HardLight (DestAtop) ──
    public readonly struct HardLightDestAtop : IPixelBlenderOperator
    {
        /// <summary>
        /// Constant true for the last operator in the class, HardLightDestAtop.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One-pixel forward to HardLightDestAtop.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestAtop(background, source, amount);
        /// <summary>
        /// Two-pixel forward to HardLightDestAtop. The amount vector has the same eight lanes as
        /// the colours.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestAtop(background, source, amount);
        /// <summary>
        /// Four-pixel forward to HardLightDestAtop. Any new operator added to this class would need
        /// all of these members, with each Invoke overload pointing at its own matching function.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestAtop(background, source, amount);
    }
}
