/*
 * Tells an extension block from an image block in GIF data.
 */
namespace SytaRio.Services.Metadata.Gif;

public enum GifBlockKind
{
   Extension,

   Image,
}
