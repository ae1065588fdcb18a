/*
 * Lists visual model descriptors and resolves a model key to its descriptor, its path and whether
 * it exists.
 */
using System.Diagnostics.CodeAnalysis;

namespace SytaRio.Services.VisualIntelligence;

public interface IModelRegistry
{
    string ModelsRootPath { get; }

    IReadOnlyList<VisualModelDescriptor> GetModels();
    /// <summary>
    /// Because of NotNullWhen(true), descriptor is non-null whenever this returns true.
    /// </summary>
    bool TryGetModel(string modelKey, [NotNullWhen(true)] out VisualModelDescriptor? descriptor);
    string GetModelPath(string modelKey);
    bool ModelExists(string modelKey);
}
