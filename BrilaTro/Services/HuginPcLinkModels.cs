/*
 * Models for the device link. HuginHttpResult holds one HTTP exchange and interprets its body on
 * demand: each read of Json parses Body again, and HuginStatus and IsHuginSuccess build on it.
 * HuginDeviceStatus is what ParseStatus fills, and HuginLastDocument is what FindLastDocument
 * returns.
 */
using System;
using System.Collections.Generic;

namespace BrilaTro.Services
{
    internal sealed class HuginHttpResult
    {
        public int HttpStatus { get; set; }
        public string Body { get; set; }
        public string Error { get; set; }
        public bool TimedOut { get; set; }
        public bool ConnectionFailed { get; set; }
        public TimeSpan Elapsed { get; set; }

        public bool IsHttpSuccess
        {
            // Any 2xx status, including 206.
            get { return HttpStatus >= 200 && HttpStatus < 300; }
        }

        public bool IsHttp206
        {
            get { return HttpStatus == 206; }
        }

        /// <summary>
        /// No result is cached; every access parses Body anew. Malformed or empty bodies give an
        /// empty case-insensitive dictionary instead of an exception.
        /// </summary>
        public Dictionary<string, object> Json
        {
            get
            {
                try
                {
                    return HuginPcLinkJson.ParseObject(Body);
                }
                catch
                {
                    return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        public string HuginStatus
        {
            get
            {
                // The root status wins over data.status. Both lookups parse Body separately.
                return HuginPcLinkJson.GetString(Json, "status") ??
                       HuginPcLinkJson.GetString(Json, "data", "status");
            }
        }

        /// <summary>
        /// Device accepted the request (HTTP 2xx other than 206 + status SUCCESS).
        /// </summary>
        public bool IsHuginSuccess
        {
            get
            {
                string st = HuginStatus;
                // A 206 response never counts as success, even when its body says SUCCESS.
                return IsHttpSuccess && !IsHttp206 &&
                       string.Equals(st, "SUCCESS", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    internal sealed class HuginDeviceStatus
    {
        public string State { get; set; }
        public string ActiveDocumentId { get; set; }
        public string DocumentStatus { get; set; }
        public string ReceiptNo { get; set; }
        public bool ActiveDocumentHasEft { get; set; }

        /// <summary>
        /// An id that ParseStatus filled from lastDocuments also makes this true, even when State
        /// is not "DOC".
        /// </summary>
        public bool HasOpenDocument
        {
            get
            {
                return string.Equals(State, "DOC", StringComparison.OrdinalIgnoreCase) ||
                       !string.IsNullOrWhiteSpace(ActiveDocumentId);
            }
        }
    }

    internal sealed class HuginLastDocument
    {
        /// <summary>
        /// Values come from GetString, so they are trimmed text or null.
        /// </summary>
        public string DocumentId;
        public string DocumentStatus;
        public string ReceiptNo;
        public string Amount;
    }
}
