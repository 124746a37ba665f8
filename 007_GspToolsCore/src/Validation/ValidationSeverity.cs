using GspTools.Core.Models.Round;

namespace GspTools.Core.Validation;

public enum ValidationSeverity
{
    Warning, // doesn't prevent processing, informational
    Error,   // session has shots but validation fails
}
