using System.Numerics;
using System.Runtime.Intrinsics;

#pragma warning disable RCS1242 // Do not pass non-read-only struct by read-only reference.

namespace SytaRio.Services.Imaging.PixelFormats.PixelBlenders;

/// <summary>
/// Contains blender functions for associated alpha
/// </summary>
internal static partial class AssociatedAlphaPixelBlenderOperators
{
    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ColorDodgeDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ColorDodgeDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ColorBurnDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ColorBurnDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.SoftLightDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct SoftLightDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.DifferenceDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct DifferenceDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ExclusionDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ExclusionDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.HueDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct HueDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.SaturationDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct SaturationDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ColorDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ColorDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.LuminosityDestAtop(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct LuminosityDestAtop : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestAtop(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestAtop(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.NormalDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct NormalDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.MultiplyDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct MultiplyDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.AddDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct AddDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.SubtractDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct SubtractDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SubtractDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ScreenDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ScreenDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ScreenDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.DarkenDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct DarkenDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DarkenDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.LightenDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct LightenDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LightenDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.OverlayDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct OverlayDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.OverlayDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.HardLightDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct HardLightDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HardLightDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ColorDodgeDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ColorDodgeDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDodgeDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ColorBurnDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ColorBurnDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorBurnDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.SoftLightDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct SoftLightDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SoftLightDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.DifferenceDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct DifferenceDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.DifferenceDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ExclusionDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ExclusionDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ExclusionDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.HueDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct HueDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.HueDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.SaturationDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct SaturationDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.SaturationDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.ColorDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct ColorDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.ColorDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.LuminosityDestOver(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct LuminosityDestOver : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestOver(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.LuminosityDestOver(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.NormalDestIn(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct NormalDestIn : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestIn(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestIn(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.NormalDestIn(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.MultiplyDestIn(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly struct MultiplyDestIn : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestIn(background, source, amount);

        /// <inheritdoc />
        public static Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestIn(background, source, amount);

        /// <inheritdoc />
        public static Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount)
            => AssociatedAlphaPorterDuffFunctions.MultiplyDestIn(background, source, amount);
    }

    /// <summary>
    /// Represents the <see cref="AssociatedAlphaPorterDuffFunctions.AddDestIn(Vector4, Vector4, float)"/> blender operator
    /// </summary>
    public readonly partial struct AddDestIn : IPixelBlenderOperator
    {
        /// <inheritdoc />
#pragma warning disable RCS1158 // Static member in generic type should use a type parameter.
        public static bool IsAssociatedAlpha => true;
#pragma warning restore RCS1158 // Static member in generic type should use a type parameter.

        /// <inheritdoc />
        public static Vector4 Invoke(Vector4 background, Vector4 source, float amount)
            => AssociatedAlphaPorterDuffFunctions.AddDestIn(background, source, amount);
    }
}
