/*
 * Records that carry a built search filter: the WHERE text, join and rank flags, and leftover leaf
 * clauses, each with its own Dapper parameters.
 */
using Dapper;

namespace SytaRio.Services;

internal sealed record SearchExpressionSql(
    string Where,
    bool NeedsFtsJoin,
    bool UsesTextRank,
    string RankMatchQuery,
    IReadOnlyList<SearchResidualLeaf> ResidualLeaves);

internal sealed record SearchResidualLeaf(
    int Index,
    string Where,
    DynamicParameters Parameters,
    string FieldCode);
