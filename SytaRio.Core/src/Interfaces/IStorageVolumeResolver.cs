/*
 * Resolves a path synchronously to information about its storage volume.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IStorageVolumeResolver
{
    StorageVolumeInfo Resolve(string path);
}
