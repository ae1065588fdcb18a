/*
 * Declares a private three-state enum nested in CatalogService that records whether a folder has
 * media, is empty, or is not yet known.
 */
using System.Collections.Concurrent;
using SytaRio.Data.Repositories;
using SytaRio.Core.Exceptions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
   /// <summary>Whether a folder is known to contain media.</summary>
   private enum FolderMediaState
   {
      HasMedia = 0,
      Empty = 1,
      Unknown = 2
   }
}
