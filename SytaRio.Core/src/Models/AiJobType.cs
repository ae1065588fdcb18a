/*
 * AI job kinds; SingleFile is zero and so the default value.
 */
namespace SytaRio.Core.Models;

public enum AiJobType
{
    SingleFile,
    SingleImage,
    Batch,
}
