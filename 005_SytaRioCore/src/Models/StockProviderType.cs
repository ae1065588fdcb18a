namespace SytaRio.Core.Models;

public enum StockProviderType
{
    Unknown,
    Adobe,
    Freepik,
    Getty,
    Shutterstock,
    Storyblocks,
    GenericCsv,
    Generic,
    AdobeStock,
    GettyImages,
}
