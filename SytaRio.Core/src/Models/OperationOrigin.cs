/*
 * Operation origins; UserAction aliases User, the one distinct value.
 */
namespace SytaRio.Core.Models;

public enum OperationOrigin
{
    User,
    UserAction = User,
}
