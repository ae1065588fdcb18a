/*
 * Bundles an attribution job record with an attribution item record as one immutable value.
 */
using System.Data.Common;
using Dapper;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

internal sealed record AttributionQueueWorkClaim(
    AttributionJobRecord Job,
    AttributionItemRecord Item);
