/*
 * Answers a custom query from a federated site with this plugin role's specific configuration. It
 * returns early without sending anything if the query is already cancelled, if the sender is this
 * directory, or if none of the queried entities are local. Otherwise it builds a one-row table
 * (plugin GUID plus configuration) and sends it as a single final batch. The batch carries an
 * error type that reports whether the role and its configuration were found. The helper at the top
 * appends one localized label line to a tag text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using static AICameraServer.Modules.QueryManager;
using PriviTec.Log;
using Role = Genetec.Sdk.Entities.Role;
using ErrorType = Genetec.Sdk.ErrorType;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        private void AppendWisePackTags(string[] attributes, StringBuilder strCustomTag)
        {
            // Produces one line such as "label : value" followed by a newline, taking only the
            // first element of attributes; an empty array throws IndexOutOfRangeException.
            strCustomTag.Append(languageInstance.GetText("IDS_CMS_TYPE2"));
            strCustomTag.Append(" : ");
            strCustomTag.Append(attributes[0]);
            strCustomTag.Append("\n");
        }

        public void GetFederatePluginConfigurationCustomQuery(CustomQuery query, Func<bool> isQueryCancelled, SendQueryResultBatch sendQueryResultBatch, Guid pluginGuid, Guid queryId)
        {
            m_logger.WriteDebug(string.Format("id: {0} Start", queryId));
            if (isQueryCancelled())
            {
                return;
            }

            // The filter data holds the sender's directory ID. When it matches this directory, the
            // request came from this same system and no result is sent.
            string sender = query.FilterData;
            string directoryId = GetDirectoryID();
            if (sender == directoryId)
            {
                m_logger.WriteDebug(string.Format("id: {0} plugin sender equals with pluginDirectory", queryId));
                return;
            }

            List<Guid> localServers = new List<Guid>();
            // Any GUID that is not an Area counts as local, as does an area whose owner is not a
            // federation role. For example, a federated area plus an unresolved GUID leaves one
            // local entry, so the query goes on.
            foreach (Guid entityGuid in query.QueryEntities)
            {
                m_logger.WriteDebug(string.Format("id: {0} Federation raw guid : {1}", queryId, entityGuid));
                Area area = m_engine.GetEntity(entityGuid) as Area;
                if (area != null)
                {
                    m_logger.WriteDebug(string.Format("id: {0} Federation entity :{1}, guid :{2}, ownerRoleType :{3}", queryId, area.Name, area.Guid, area.OwnerRoleType));
                    if (area.OwnerRoleType == RoleType.SecurityCenterFederation)
                    {
                        m_logger.WriteDebug(string.Format("id: {0} Federation entity belongs other server", queryId));
                    }
                    else
                    {
                        m_logger.WriteDebug(string.Format("id: {0} Federation entity belongs this server", queryId));
                        localServers.Add(entityGuid);
                    }
                }
                else
                {
                    m_logger.WriteDebug(string.Format("id: {0} Federation entity is null == belongs this server", queryId));
                    localServers.Add(entityGuid);
                }
            }

            // When every entity is federated, the method returns without sending any batch or
            // error.
            if (!localServers.Any())
            {
                m_logger.WriteDebug(string.Format("id: {0} localServers empty", queryId));
                return;
            }

            DataSet resultSet = new DataSet();
            DataTable resultTable = new DataTable();
            resultSet.Tables.Add(resultTable);
            resultTable.Columns.Add("PluginGuid", typeof(Guid));
            resultTable.Columns.Add("Configuration", typeof(string));

            ErrorType errorType;
            Role role = m_engine.GetEntity(pluginGuid) as Role;
            // A missing role or configuration still produces one row, with Guid.Empty and the
            // Failed error type, so the caller always gets an answer once this point is reached.
            if (role == null || role.SpecificConfiguration == null)
            {
                DataRow row = resultTable.NewRow();
                row["PluginGuid"] = Guid.Empty;
                row["Configuration"] = null;
                resultTable.Rows.Add(row);
                errorType = ErrorType.Failed;
                m_logger.WriteDebug(string.Format("id: {0} Result Null", queryId));
            }
            else
            {
                DataRow row = resultTable.NewRow();
                row["PluginGuid"] = pluginGuid;
                row["Configuration"] = role.SpecificConfiguration;
                resultTable.Rows.Add(row);
                errorType = ErrorType.None;
                m_logger.WriteDebug(string.Format("id: {0} Result success", queryId));
            }

            // The true flag marks this single batch as the last one.
            sendQueryResultBatch(resultSet, true, new QueryResultError { ErrorType = errorType });
            m_logger.WriteDebug(string.Format("id: {0} Result Count - ended (After filtering) : {1}", queryId, resultTable.Rows.Count));

            // Clearing happens only after the send and the row-count log; moving it earlier would
            // send and log an empty table.
            resultTable.Columns.Clear();
            resultTable.Rows.Clear();
            resultSet.Tables.Clear();
            m_logger.WriteDebug(string.Format("id: {0} End", queryId));
        }
    }
}
