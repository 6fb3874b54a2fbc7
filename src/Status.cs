/*
 * Serializable document status values; FillNavisionStatusTable receives one as a request
 * parameter.
 */
using System;

[Serializable]
public enum Status
{
    ERROR,
    RECEIVED,
    PROCESSED,
    CREATED,
}
