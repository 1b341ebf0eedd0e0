/*
 * Defines the request and response shapes a parent uses to query one federated child for report
 * rows. It also defines a transport holding two delegates: one reads a child's response and one
 * asks a child to abort. The transport only stores them, and callers supply and invoke them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using AICameraCommon.Filters;
using Genetec.Sdk;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;

namespace AICameraServer.Reports
{
    internal sealed class ReportFederationParentChildRequest
    {
        public Guid SessionId { get; set; }
        public Guid FederateRoot { get; set; }
        public string HourBucket { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public Guid CurrentCameraGuid { get; set; }
        public int MaximumResultCount { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<Guid> CameraPlan { get; set; } = new List<Guid>();
        public AICameraReportFilter Filter { get; set; }
    }

    internal sealed class ReportFederationParentChildResponse
    {
        public bool HasResponse { get; set; }
        public bool TimedOut { get; set; }
        public ReportError Error { get; set; }
        public DataTable Data { get; set; }
    }

    internal sealed class ReportFederationParentTransport
    {
        public ReportFederationParentTransport(
            Func<ReportFederationParentChildRequest, Task<ReportFederationParentChildResponse>> readAsync,
            Func<ReportFederationParentChildRequest, Task> abortAsync)
        {
            // Both delegates are required; a null one throws here, so callers of ReadAsync and
            // AbortAsync need no null checks.
            ReadAsync = readAsync ?? throw new ArgumentNullException(nameof(readAsync));
            AbortAsync = abortAsync ?? throw new ArgumentNullException(nameof(abortAsync));
        }

        public Func<ReportFederationParentChildRequest, Task<ReportFederationParentChildResponse>> ReadAsync { get; }
        public Func<ReportFederationParentChildRequest, Task> AbortAsync { get; }
    }
}
