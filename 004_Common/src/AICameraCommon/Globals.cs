/*
 * Fixed Guids and one string that identify the plug-ins, the custom entity type, event and action,
 * the custom reports and the custom queries. They are static readonly fields rather than const, so
 * other assemblies read them at run time instead of compiling the values in. The Guids are parsed
 * once, when the class is first used; a malformed string would throw a TypeInitializationException
 * at that first access.
 */
using System;

namespace AICameraCommon
{
    /// <summary>
    /// Fixed identifiers of the plug-ins, their custom entity, custom event, custom action and custom report queries.
    /// </summary>
    public static class Globals
    {
        #region Plug-ins
        public static readonly Guid AICameraPluginGuid = new Guid("1883f5a9-4715-4660-ad8d-9a2841bc9a08");
        public static readonly Guid HVVehicleManagementPluginGuid = new Guid("ec0ceb86-3af2-431d-be89-b4d483ecc83a");
        #endregion

        #region Custom entity, custom event, custom action
        public static readonly Guid PluginCustomEntityType = new Guid("cc061e68-95af-4fff-93a3-3ff4cda2204a");
        /// <summary>
        /// The custom event is identified by this name, not by a Guid, so renaming it is as
        /// breaking as changing any Guid here.
        /// </summary>
        public static readonly string PluginCustomEvent = "Elmebex Vision Plug-in Message";
        public static readonly Guid IpSpeakerCustomActionDescrioptorGuid = new Guid("4971f6fe-f1c9-40a5-a98d-729a23734124");
        #endregion

        #region Custom reports
        /// <summary>
        /// The report Guids come in local and federate pairs, and search and best shot search have
        /// separate ones, so each report kind has its own identifier.
        /// </summary>
        public static readonly Guid AICameraReportGUID = new Guid("01c35cf2-90d7-428d-ab54-37734f247d71");
        public static readonly Guid AICameraFederateReportGUID = new Guid("bc5badd9-ffe5-4b65-9a9d-e67555ab90d3");
        public static readonly Guid AICameraSearchGUID = new Guid("caca92cd-e2bb-48a9-942d-a27c120f6039");
        public static readonly Guid AICameraSearchBestshotGUID = new Guid("dd661a98-9d15-4c70-b9aa-3715befe5960");
        #endregion

        #region Custom queries
        /// <summary>
        /// The second search has three federate ids (proxy face, main query, sub query), next to
        /// the main and sub query settings of the similarity search filter; the first search has a
        /// single one.
        /// </summary>
        public static readonly Guid ReID1stSearchQuery = new Guid("daa17b22-de33-4965-98b1-18f45ba3a682");
        public static readonly Guid ReID1stSearchFederateQuery = new Guid("c0f83658-8b02-43db-a8e9-4ffbae7f39c7");
        public static readonly Guid ReIDSearchDetermineGenderFederateQuery = new Guid("6a056298-0bad-425f-bb86-9f7b8767e30d");
        public static readonly Guid ReID2ndSearchQuery = new Guid("af5143e2-680f-42bb-8888-1059d7fb84c9");
        public static readonly Guid ReID2ndSearchProxyFaceFederateQuery = new Guid("700a931b-0cf8-4cc7-80d4-b898147eb6a3");
        public static readonly Guid ReID2ndSearchMainQueryFederateQuery = new Guid("32a4b137-41dc-4451-88c5-281b0a3d37ac");
        public static readonly Guid ReID2ndSearchSubQueryFederateQuery = new Guid("57f6087e-8cd3-4eb6-9ba3-985ec032e265");
        /// <summary>
        /// The remaining ids serve configuration, camera CGI responses, audio clips, live event
        /// monitoring and ReID retrieval.
        /// </summary>
        public static readonly Guid GetFederateConfigurationQuery = new Guid("ecf5eca3-d5b5-4b2f-a49b-36743c99df4c");
        public static readonly Guid GetCgiResponseOfCameraQuery = new Guid("c2d576e1-c8ff-4a3c-8832-00956851a9f6");
        public static readonly Guid GetAudioClipOfFederateQuery = new Guid("0e5f5d53-31af-4b46-8796-5b124118375e");
        public static readonly Guid RequestLiveEventMonitorOfFederateQuery = new Guid("087a26a7-17c3-4f5a-8f18-018c0fc6aaae");
        public static readonly Guid GetREIDsQuery = new Guid("28f17515-9f7d-4838-82fe-8905d1b07c98");
        #endregion
    }
}
