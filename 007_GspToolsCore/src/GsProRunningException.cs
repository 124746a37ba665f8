using System;

namespace GspTools.Core;

/// <summary>
/// Thrown when a save operation is attempted while GSPro is running and the caller
/// has not opted in with <c>force: true</c>.
/// </summary>
public class GsProRunningException : InvalidOperationException
{
    public GsProRunningException()
        : base("GSPro is currently running. Close GSPro before saving, or pass force: true to override.")
    { }

    public GsProRunningException(string message) : base(message) { }
    public GsProRunningException(string message, Exception innerException) : base(message, innerException) { }
}
