/*
 * Names a visual model by key and file name and locates it under AiModels.
 */
using System.IO;

namespace SytaRio.Services.VisualIntelligence;

public sealed record VisualModelDescriptor(string Key, string FileName)
{
	public string RelativePath => Path.Combine("AiModels", FileName);
}
