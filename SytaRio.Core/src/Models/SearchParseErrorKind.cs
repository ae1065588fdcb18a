/*
 * Search parse error kinds; eleven distinct values, with UnexpectedToken as zero and so the
 * default.
 */
namespace SytaRio.Core.Models;

public enum SearchParseErrorKind
{
    UnexpectedToken,
    UnclosedParenthesis,
    UnknownField,
    InvalidRange,
    OperatorNotApplicable,
    TypeMismatch,
    InvalidDatePeriod,
    UnclosedFieldValue,
    UnclosedQuote,
    MissingOperand,
    ExpressionTooComplex,
}
