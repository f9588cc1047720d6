/*
 * Defines asynchronous scanning for cleanup categories and cleaning of a chosen set, with optional
 * progress reporting and cancellation on every call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxtaTia.Models;

namespace IxtaTia.Services {
    public interface ICleanerService {
        Task<List<CleanerCategoryItem>> ScanAsync(IProgress<CleanerProgress>? progress = null, CancellationToken ct = default);
        Task<long> CleanAsync(IEnumerable<CleanerCategoryItem> selectedCategories, IProgress<CleanerProgress>? progress = null, CancellationToken ct = default);
        /// <summary>
        /// Takes no category selection and only progress and cancellation, unlike CleanAsync.
        /// </summary>
        Task<long> CleanShaderCacheAsync(IProgress<CleanerProgress>? progress = null, CancellationToken ct = default);
    }
}
