/*
 * Declares storage for license-plate groups: setting the database path, saving groups and their
 * plates, listing groups and loading their details.
 */
using ObmeLia.Persistence.Models;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Runtime.InteropServices.ComTypes;

namespace ObmeLia.Persistence.Contracts
{
    public interface ILicensePlateDbManager
    {
        void SetDBPath(string path);

        int SaveGroupItem(GroupItem groupItem);

        int SaveLicensePlates(GroupItem groupItem);

        List<GroupItem> GetAllGroupItemDetails();

        List<GroupItem> GetAllGroupItems();

        GroupItem LoadGroupItemDetails(GroupItem groupItem);

        /// <summary>
        /// Returns a list, so one plate number can yield several groups.
        /// </summary>
        List<GroupItem> GetGroupItemDetails(string licensePlateNumber);

        bool CheckForDuplicateGroupName(GroupItem groupItem);
    }
}
