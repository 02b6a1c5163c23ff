/*
 * Outcomes of a firm status check, with explicit values 0 for Active through 4 for AuthFailed.
 */
using System.Net.Http;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;

namespace BrilaTro.Services;

public enum FirmStatusCheckResult
{
    Active = 0,
    Passive = 1,
    Offline = 2,
    NotConfigured = 3,
    AuthFailed = 4
}
