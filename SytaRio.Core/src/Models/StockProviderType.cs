/*
 * Names stock providers; three members alias others and share their values.
 */
namespace SytaRio.Core.Models;

public enum StockProviderType
{
    Unknown,
    Adobe,
    Freepik,
    Getty,
    Shutterstock,
    Storyblocks,
    Generic,
    GenericCsv = Generic,
    AdobeStock = Adobe,
    GettyImages = Getty,
}
