using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using System;
using System.Collections.Generic;

namespace AICameraServer.Reports
{
    public class AICameraReportFilter : AICameraReportFilterBase
    {
        public string PluginSender { get; set; }
        public SerializableDictionary<Guid, List<Guid>> CameraGuidsByFederateRoot { get; set; }
        public int ToRowId { get; set; }

        public AICameraReportFilter() : base() { }
    }
}
