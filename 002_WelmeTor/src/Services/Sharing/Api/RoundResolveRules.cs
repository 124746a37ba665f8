/*
 * Treats a resolution as a new creation only when not previously resolved and the status is 201,
 * or the status is 200 with a creation time under 60 seconds ago.
 */
using System;

namespace WelmeTor.Services.Sharing.Api;

public static class RoundResolveRules
{
    public static readonly TimeSpan OwnCreateWindow = TimeSpan.FromSeconds(60);

    public static bool WasCreated(int statusCode, TimeSpan? createdAgo, bool previouslyResolved)
    {
        if (previouslyResolved)
        {
            return false;
        }

        if (statusCode == 201)
        {
            return true;
        }

        return statusCode == 200
            && createdAgo is { } age
            && age < OwnCreateWindow;
    }
}
