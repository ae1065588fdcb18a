/*
 * Bundles a SQL string with its Dapper parameters, page size, text-rank flag and residual leaves.
 */
using System.Collections.Generic;
using Dapper;

namespace SytaRio.Services;

internal sealed record SearchQueryCommand(
    string Sql,
    DynamicParameters Parameters,
    int PageSize,
    bool UsesTextRank,
    IReadOnlyList<SearchResidualLeaf> ResidualLeaves);
