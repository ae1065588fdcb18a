/*
 * Pairs a shared data path with a user data path.
 */
namespace SytaRio.Core.Models;

public sealed record ApplicationStoragePaths(
    string SharedDataPath,
    string UserDataPath);
