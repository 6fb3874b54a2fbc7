/*
 * Serializable status codes with fixed values, running from no status to failed reference updates
 * with error.
 */
using System;

[Serializable]
public enum LoggingDBStatus
{
    NoStatus = 0,
    CreatedReference = 1,
    UpdatedReference = 2,
    UpdatedReferenceWithError = 3,
    CouldNotUpdateReference = 4,
    CouldNotUpdateReferenceWithError = 5
}
