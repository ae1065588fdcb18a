/*
 * Prompt styles; Seo aliases Shutterstock and Creative aliases Editorial.
 */
namespace SytaRio.Core.Models;

public enum AttributionPromptStyle
{
    Shutterstock,
    Minimal,
    Editorial,
    AdobeStock,
    Seo = Shutterstock,
    Creative = Editorial,
}
