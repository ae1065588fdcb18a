/*
 * Defines one stateless struct for each pairing of a color blend mode with Porter-Duff
 * destination-in or destination-out compositing. Each struct forwards straight to the like-named
 * method of AssociatedAlphaPorterDuffFunctions, so the blend math lives in one place and these
 * types only choose which function runs. Every member is static and no struct has fields, so
 * selecting an operator by type carries no per-call state. The Vector4 overloads take one pixel
 * and a float amount. The Vector256 and Vector512 overloads take the amount as a vector of the
 * same width as the pixel data.
 */
using System.Numerics;
using System.Runtime.Intrinsics;

namespace SytaRio.Services.Imaging.PixelFormats.PixelBlenders;

/// <summary>
/// Operators for the associated alpha Porter-Duff blend modes.
/// These operate on premultiplied RGBA pixel data.
/// </summary>
internal static partial class AssociatedAlphaPixelBlenderOperators
{
    public readonly partial struct AddDestIn : IPixelBlenderOperator
    {
        /// <summary>
        /// Eight-lane form. A Vector256&lt;float&gt; has room for two four-float pixels. The amount
        /// comes in as a vector, so each lane can have its own weight instead of sharing one float.
        /// All three vectors go unchanged to AddDestIn, and its result is returned as is.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestIn(background, source, amount);

        /// <summary>
        /// Sixteen-lane form, with room for four four-float pixels. Like the eight-lane form, it
        /// adds no work of its own, so any difference between widths can only come from the shared
        /// function.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestIn(background, source, amount);
    }

    /// <summary>
    /// Pairs the subtract blend with destination-in compositing. The struct is readonly and has no
    /// fields, so callers use it only through its static members and never need an instance.
    /// </summary>
    public readonly struct SubtractDestIn : IPixelBlenderOperator
    {
        /// <summary>
        /// A constant true, so any code that reads it sees that background, source and result are
        /// premultiplied values rather than straight alpha.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Single-pixel form. Here the amount is one float, while the vector forms receive it as a
        /// vector matching the data width.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestIn(background, source, amount);

        /// <summary>
        /// Eight-lane form. The amount vector is passed through untouched, so a caller that wants
        /// one weight for every lane must broadcast it before the call.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestIn(background, source, amount);

        /// <summary>
        /// Sixteen-lane form. It differs from the eight-lane form only in vector width and routes
        /// to the same SubtractDestIn function name.
        /// </summary>
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestIn(background, source, amount);
    }

    /// <summary>
    /// Screen blend combined with destination-in. In the Porter-Duff model, destination-in keeps
    /// the backdrop only where the source covers it. For example, a backdrop alpha of 0.5 under a
    /// source alpha of 0.4 leaves 0.2.
    /// </summary>
    public readonly struct ScreenDestIn : IPixelBlenderOperator
    {
        /// <summary>
        /// Marks this operator as working on premultiplied data; the value never depends on the
        /// inputs.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestIn(background, source, amount);

        /// <summary>
        /// Vector overloads need the shared function to exist at both the 256-bit and 512-bit
        /// widths under the same name. Renaming the function there breaks every width here.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestIn(background, source, amount);
    }

    /// <summary>
    /// Darken blend with destination-in. As with its neighbours, all three overloads call
    /// DarkenDestIn, so the scalar and vector paths stay consistent only as far as the shared
    /// function keeps them so.
    /// </summary>
    public readonly struct DarkenDestIn : IPixelBlenderOperator
    {
        /// <summary>
        /// Reported as true; the flag is a compile-time constant with no per-instance state.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestIn(background, source, amount);

        /// <summary>
        /// Takes the amount per lane. Passing a vector whose lanes differ lets neighbouring pixels
        /// receive different blend weights in one call.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestIn(background, source, amount);
    }

    /// <summary>
    /// Lighten blend with destination-in, forwarding every overload to LightenDestIn without
    /// altering arguments or results.
    /// </summary>
    public readonly struct LightenDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar entry for one premultiplied pixel, with background first and source second, the
        /// same order the vector forms use.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestIn(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestIn(background, source, amount);
    }

    /// <summary>
    /// Overlay blend with destination-in. Swapping background and source in any overload would
    /// change which operand acts as the backdrop, so the argument order is passed through exactly
    /// as received.
    /// </summary>
    public readonly struct OverlayDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Single-pixel path with a scalar amount, forwarding to OverlayDestIn.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestIn(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestIn(background, source, amount);
    }

    /// <summary>
    /// Hard light blend with destination-in. It is a thin wrapper, so changing the blend itself
    /// means editing HardLightDestIn rather than this struct.
    /// </summary>
    public readonly struct HardLightDestIn : IPixelBlenderOperator
    {
        /// <summary>
        /// Constant true, matching the premultiplied data these operators expect.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestIn(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestIn(background, source, amount);
    }

    /// <summary>
    /// Color dodge blend with destination-in. Any special handling of divisions or extreme channel
    /// values belongs to ColorDodgeDestIn, since this struct only forwards.
    /// </summary>
    public readonly struct ColorDodgeDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestIn(background, source, amount);

        /// <summary>
        /// Eight-lane path. Lane count and layout are whatever the caller packs, and this method
        /// does not inspect them.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestIn(background, source, amount);
    }

    /// <summary>
    /// Color burn blend with destination-in, routed to ColorBurnDestIn at all three widths.
    /// </summary>
    public readonly struct ColorBurnDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestIn(background, source, amount);

        /// <summary>
        /// Passes the eight-lane vectors on unchanged. Nothing is clamped or converted here, so the
        /// output range is set entirely by the shared function.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestIn(background, source, amount);
    }

    /// <summary>
    /// Soft light blend with destination-in, a static forwarder to SoftLightDestIn.
    /// </summary>
    public readonly struct SoftLightDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar path for one pixel. The float amount is handed over exactly as given, without a
        /// range check in this method.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestIn(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestIn(background, source, amount);
    }

    /// <summary>
    /// Difference blend with destination-in. The struct contributes only the choice of function,
    /// DifferenceDestIn, to whatever generic code selects it by type.
    /// </summary>
    public readonly struct DifferenceDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestIn(background, source, amount);

        /// <summary>
        /// Vector form at 256 bits. The amount vector is the third argument here and in every
        /// overload, so the call shape is the same across all operators.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestIn(background, source, amount);
    }

    /// <summary>
    /// Exclusion blend with destination-in, forwarding each overload to ExclusionDestIn.
    /// </summary>
    public readonly struct ExclusionDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestIn(background, source, amount);

        /// <summary>
        /// Eight-lane forwarder. No state is read or written, so calls from several threads do not
        /// interact through this struct.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestIn(background, source, amount);
    }

    /// <summary>
    /// Hue blend with destination-in. All three overloads route to HueDestIn, so this struct adds
    /// no per-width behaviour.
    /// </summary>
    public readonly struct HueDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// One premultiplied pixel in, one out; the scalar amount is forwarded unchanged.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestIn(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestIn(background, source, amount);
    }

    /// <summary>
    /// Saturation blend with destination-in, a fieldless forwarder to SaturationDestIn.
    /// </summary>
    public readonly struct SaturationDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar overload; the vector overloads below pass the same function name at wider types.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestIn(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestIn(background, source, amount);
    }

    /// <summary>
    /// Color blend with destination-in. The struct name and the function name match exactly, which
    /// is the pattern every operator here follows.
    /// </summary>
    public readonly struct ColorDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Single-pixel form forwarding to ColorDestIn with arguments in background, source, amount
        /// order.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestIn(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestIn(background, source, amount);
    }

    /// <summary>
    /// Luminosity blend with destination-in, the last destination-in operator before the
    /// destination-out group.
    /// </summary>
    public readonly struct LuminosityDestIn : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestIn(background, source, amount);

        /// <summary>
        /// Eight-lane form. The amount is a full vector, not a scalar, at this width.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestIn(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestIn(background, source, amount);
    }

    /// <summary>
    /// Normal blend with destination-out. In the Porter-Duff model, destination-out keeps the
    /// backdrop only where the source does not cover it. For example, a backdrop alpha of 0.5 under
    /// a source alpha of 0.4 leaves 0.5 × (1 − 0.4) = 0.3.
    /// </summary>
    public readonly struct NormalDestOut : IPixelBlenderOperator
    {
        /// <summary>
        /// Constant true. Destination-out operators report the same premultiplied flag as the
        /// destination-in ones.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Scalar path for one pixel, forwarding to NormalDestOut.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestOut(background, source, amount);
    }

    /// <summary>
    /// Multiply blend with destination-out, routed to MultiplyDestOut at the scalar, 256-bit and
    /// 512-bit widths.
    /// </summary>
    public readonly struct MultiplyDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestOut(background, source, amount);

        /// <summary>
        /// Eight-lane forwarder; background and source keep their positions, as in the scalar form.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestOut(background, source, amount);
    }

    /// <summary>
    /// Add blend with destination-out. Unlike AddDestIn above, this struct declares
    /// IsAssociatedAlpha and a Vector4 overload itself.
    /// </summary>
    public readonly struct AddDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Single-pixel form with one float amount.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestOut(background, source, amount);
    }

    /// <summary>
    /// Subtract blend with destination-out, forwarding to SubtractDestOut.
    /// </summary>
    public readonly struct SubtractDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestOut(background, source, amount);

        /// <summary>
        /// Eight-lane vectors and a per-lane amount, passed through without change.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestOut(background, source, amount);
    }

    /// <summary>
    /// Screen blend with destination-out, a stateless wrapper around ScreenDestOut.
    /// </summary>
    public readonly struct ScreenDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestOut(background, source, amount);

        /// <summary>
        /// Vector form at 256 bits. No width check is made here, since the parameter type already
        /// fixes eight lanes.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestOut(background, source, amount);
    }

    /// <summary>
    /// Darken blend with destination-out, forwarding each overload to DarkenDestOut.
    /// </summary>
    public readonly struct DarkenDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestOut(background, source, amount);
    }

    /// <summary>
    /// Lighten blend with destination-out; the result of LightenDestOut is returned unmodified.
    /// </summary>
    public readonly struct LightenDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestOut(background, source, amount);
    }

    /// <summary>
    /// Overlay blend with destination-out, routed to OverlayDestOut at all three widths.
    /// </summary>
    public readonly struct OverlayDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestOut(background, source, amount);

        /// <summary>
        /// Eight-lane forwarder; it holds no local state between calls.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestOut(background, source, amount);
    }

    /// <summary>
    /// Hard light blend with destination-out, a static forwarder to HardLightDestOut.
    /// </summary>
    public readonly struct HardLightDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestOut(background, source, amount);
    }

    /// <summary>
    /// Color dodge blend with destination-out; edge handling lives in ColorDodgeDestOut, not here.
    /// </summary>
    public readonly struct ColorDodgeDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestOut(background, source, amount);
    }

    /// <summary>
    /// Color burn blend with destination-out, forwarding to ColorBurnDestOut.
    /// </summary>
    public readonly struct ColorBurnDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestOut(background, source, amount);
    }

    /// <summary>
    /// Soft light blend with destination-out, forwarding every overload to SoftLightDestOut.
    /// </summary>
    public readonly struct SoftLightDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestOut(background, source, amount);
    }

    /// <summary>
    /// Difference blend with destination-out, routed to DifferenceDestOut at the scalar and both
    /// vector widths.
    /// </summary>
    public readonly struct DifferenceDestOut : IPixelBlenderOperator
    {
        public static bool IsAssociatedAlpha => true;
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestOut(background, source, amount);

        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestOut(background, source, amount);

        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestOut(background, source, amount);
    }

    public readonly partial struct ExclusionDestOut : IPixelBlenderOperator
    {
        /// <summary>
        /// Constant true, so the exclusion destination-out operator is flagged as working on
        /// premultiplied data like the others.
        /// </summary>
        public static bool IsAssociatedAlpha => true;
        /// <summary>
        /// Single-pixel form forwarding to ExclusionDestOut with a scalar amount.
        /// </summary>
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestOut(background, source, amount);

        /// <summary>
        /// Eight-lane form for exclusion with destination-out. The amount vector is passed through
        /// as given.
        /// </summary>
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestOut(background, source, amount);
    }
}
