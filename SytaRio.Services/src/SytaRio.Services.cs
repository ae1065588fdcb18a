/*
 * Manages stock platform records. Listing goes straight to the repository. Saving normalizes the
 * record and stamps its timestamps before an upsert. Deleting soft-deletes the platform and then
 * removes the image stock-state rows tied to it in the current catalog's database.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Data.Repositories;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services
{
    public sealed class StockLibraryService : IStockLibraryService
    {
        private readonly StockPlatformRepository _stockPlatformRepository;
        private readonly ImageStockStateRepository _imageStockStateRepository;
        private readonly ICatalogService _catalogService;

        public StockLibraryService(
            StockPlatformRepository stockPlatformRepository,
            ImageStockStateRepository imageStockStateRepository,
            ICatalogService catalogService)
        {
            _stockPlatformRepository = stockPlatformRepository;
            _imageStockStateRepository = imageStockStateRepository;
            _catalogService = catalogService;
        }

        public Task<IReadOnlyList<StockPlatformRecord>> GetStockPlatformsAsync(bool includeDeleted = false, CancellationToken ct = default)
            => _stockPlatformRepository.GetStockPlatformsAsync(includeDeleted, ct);

        /// <summary>
        /// Mutates and returns the same instance it was given. A name such as "  Foo " is stored as
        /// "Foo", and a whitespace-only name throws before anything is written. Saving always
        /// clears the deletion flags, so saving a soft-deleted record restores it.
        /// </summary>
        public async Task<StockPlatformRecord> SaveStockPlatformAsync(StockPlatformRecord stockPlatform, CancellationToken ct = default)
        {
            // One timestamp is taken once, so a new record gets equal CreatedUtc and UpdatedUtc
            // values.
            var now = DateTime.UtcNow;
            var displayName = (stockPlatform.DisplayName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new InvalidOperationException("Stock name cannot be empty.");
            }

            // An empty Guid marks a new record, which gets a fresh id.
            if (stockPlatform.StockPlatformId == Guid.Empty)
            {
                stockPlatform.StockPlatformId = Guid.NewGuid();
                stockPlatform.CreatedUtc = now;
            }
            else if (stockPlatform.CreatedUtc == default)
            {
                stockPlatform.CreatedUtc = now;
            }

            stockPlatform.DisplayName = displayName;
            stockPlatform.UpdatedUtc = now;
            stockPlatform.IsDeleted = false;
            stockPlatform.DeletedUtc = null;

            await _stockPlatformRepository.UpsertAsync(stockPlatform, ct);
            return stockPlatform;
        }

        public async Task DeleteStockPlatformAsync(Guid stockPlatformId, CancellationToken ct = default)
        {
            await _stockPlatformRepository.SoftDeleteAsync(stockPlatformId, ct);

            // With no current catalog, only the soft delete happens and the image state rows stay.
            var databasePath = _catalogService.Current?.DatabasePath;
            if (databasePath is not null)
            {
                await _imageStockStateRepository.DeleteByStockPlatformAsync(databasePath, stockPlatformId, ct);
            }
        }
    }
}
