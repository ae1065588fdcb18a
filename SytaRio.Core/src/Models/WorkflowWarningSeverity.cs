/*
 * Workflow warning severity with a single member, None (zero).
 */
namespace SytaRio.Core.Models;

public enum WorkflowWarningSeverity
{
    None,
}
