/*
 * Runtime families; LlamaCpp is zero, so it is the default value.
 */
namespace SytaRio.Core.Models;

public enum RuntimeFamily
{
    LlamaCpp,
    Onnx,
}
