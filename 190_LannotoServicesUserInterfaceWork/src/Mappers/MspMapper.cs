/*
 * Turns an MspStatus from the client contract into two UI briefs: one for the selected end user
 * and its MSP account, and one for what a connection test found. Both mappers copy the connection
 * status and the disconnected reason as ints. When the details they need are missing, they fall
 * back to a brief that carries only that connection state. Customer labels in both come from the
 * shared name helper. The test mapper orders several children with NaturalSort.
 */
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class MspMapper
    {
        /// <summary>
        /// Returns name unchanged unless both strings are non-empty and differ ignoring case. For
        /// example, "acme" with "Acme Ltd" gives "acme (Acme Ltd)", while "acme" with "ACME" gives
        /// "acme". An empty name is returned as is, even when displayName is set.
        /// </summary>
        private static string ComputeCustomerName(string name, string displayName)
        {
            var customerName = name;
            if ((!string.IsNullOrEmpty(name)) && (!string.IsNullOrEmpty(displayName)) && (!name.Equals(displayName, System.StringComparison.OrdinalIgnoreCase)))
                customerName = name + " (" + displayName + ")";
            return customerName;
        }

        public static MspStatusBrief Map(MspStatus mspStatus)
        {
            // Without details or a selected id there is no user to resolve, so only the connection
            // state is reported.
            if (mspStatus.MspDetails == null || mspStatus.SelectedEndUserId == null)
                return new MspStatusBrief
                {
                    ConnectionStatus = (int)mspStatus.ConnectionStatus,
                    MinutesToReconnect = mspStatus.MinutesToReconnect,
                    DisconnectedReason = (int)mspStatus.DisconnectedReason,
                };

            EntityDetails selectedUser;
            // The selected user is the requested entity itself when the ids match; otherwise it is
            // looked up among the children. A null child list also yields null.
            if (mspStatus.MspDetails.RequestedEntityDetails != null && mspStatus.MspDetails.RequestedEntityDetails.Id == mspStatus.SelectedEndUserId)
                selectedUser = mspStatus.MspDetails.RequestedEntityDetails;
            else
                selectedUser = mspStatus.MspDetails.ChildEntitiesDetails?.FirstOrDefault(x => x.Id.Equals(mspStatus.SelectedEndUserId));
            // A selected id that matches no known entity gets the same status-only brief.
            if (selectedUser == null)
                return new MspStatusBrief
                {
                    ConnectionStatus = (int)mspStatus.ConnectionStatus,
                    MinutesToReconnect = mspStatus.MinutesToReconnect,
                    DisconnectedReason = (int)mspStatus.DisconnectedReason,
                };

            // The account starts as a new EntityDetails so the property reads below never
            // dereference null. Where its fields are null, each ?? below falls back to the user's
            // own values.
            EntityDetails selectedMspAccount = new EntityDetails();
            if (mspStatus.MspDetails.RequestedEntityDetails != null && mspStatus.MspDetails.RequestedEntityDetails.Id == selectedUser.ParentEntityId)
                selectedMspAccount = mspStatus.MspDetails.RequestedEntityDetails;
            else if (mspStatus.MspDetails.ParentEntityDetails != null && mspStatus.MspDetails.ParentEntityDetails.Id == selectedUser.ParentEntityId)
                selectedMspAccount = mspStatus.MspDetails.ParentEntityDetails;

            var customerName = ComputeCustomerName(selectedUser.Name, selectedUser.DisplayName);
            // Account fields win over the user's fields. With no matching parent account,
            // DisplayName and Name both become the customer label, and Id becomes the user's id.
            return new MspStatusBrief
            {
                MinutesToReconnect = mspStatus.MinutesToReconnect,
                ConnectionStatus = (int)mspStatus.ConnectionStatus,
                DefaultContactEmail = selectedUser.DefaultContactEmail,
                DisconnectedReason = (int)mspStatus.DisconnectedReason,
                // MSP account display name
                DisplayName = selectedMspAccount.DisplayName ?? customerName,
                Id = selectedMspAccount.Id ?? selectedUser.Id,
                // MSP account name
                Name = selectedMspAccount.Name ?? customerName,
                EntityTypeCode = selectedMspAccount.EntityTypeCode ?? selectedUser.EntityTypeCode,
                CustomerName = customerName,
                CustomerId = selectedUser.Id,
                ManagedByVellaRel = mspStatus.MspDetails.ManagedByVellaRel
            };
        }

        public static MspTestConnectionBrief MapTestConnection(MspStatus mspStatus)
        {
            if (mspStatus.MspDetails == null || mspStatus.MspDetails.RequestedEntityDetails == null)
                return new MspTestConnectionBrief
                {
                    ConnectionStatus = (int)mspStatus.ConnectionStatus,
                    DisconnectedReason = (int)mspStatus.DisconnectedReason,
                };

            // These defaults are what any entity type other than USR or MSP returns: not a
            // customer, not an MSP account, and an empty Children list.
            bool isCustomer = false;
            bool isMspAccount = false;
            string customerId = null;
            string customerName = string.Empty;
            string mspName = string.Empty;
            List<KeyValuePair<string, string>> childrenIdsAndNames = new List<KeyValuePair<string, string>>();
            bool noChildren = false;
            // RequestedEntityDetails is set here; a null one returned only the connection state above.
            if (mspStatus.MspDetails.RequestedEntityDetails.EntityTypeCode == "USR")
            { //especified user
                isCustomer = true;
                // For a USR entity the requested entity is the customer. The MSP name comes from
                // the parent's display name and is null when there is no parent.
                customerName = ComputeCustomerName(mspStatus.MspDetails.RequestedEntityDetails.Name, mspStatus.MspDetails.RequestedEntityDetails.DisplayName);
                customerId = mspStatus.MspDetails.RequestedEntityDetails.Id;
                mspName = mspStatus.MspDetails.ParentEntityDetails?.DisplayName;
            }
            else if (mspStatus.MspDetails.RequestedEntityDetails.EntityTypeCode == "MSP")
            { //specified MspUser
                isCustomer = false;
                customerName = null;
                isMspAccount = true;
                mspName = mspStatus.MspDetails.RequestedEntityDetails.DisplayName;
                // Exactly one child is reported directly as the customer, and Children stays
                // empty.
                if (mspStatus.MspDetails.ChildEntitiesDetails != null && mspStatus.MspDetails.ChildEntitiesDetails.Count == 1)
                {
                    EntityDetails child = mspStatus.MspDetails.ChildEntitiesDetails.First();
                    customerId = child.Id;
                    customerName = ComputeCustomerName(child.Name, child.DisplayName);
                    isCustomer = true;
                }
                else if (mspStatus.MspDetails.ChildEntitiesDetails != null)
                {
                    // An empty child list sets noChildren, just as a null list does in the else
                    // branch below.
                    if (!mspStatus.MspDetails.ChildEntitiesDetails.Any())
                    {
                        noChildren = true;
                    }
                    else
                    {
                        childrenIdsAndNames.AddRange(mspStatus.MspDetails.ChildEntitiesDetails.Select(child => new KeyValuePair<string, string>(child.Id, ComputeCustomerName(child.Name, child.DisplayName))));
                        // Labels are compared lower-cased, so letter case does not affect the
                        // order. NaturalSort supplies the ordering rule.
                        childrenIdsAndNames.Sort((x, y) => new NaturalSort().Compare(x.Value.ToLower(), y.Value.ToLower()));
                    }
                }
                else
                    noChildren = true;
            }
            // Children holds entries only for an MSP account with two or more children.
            return new MspTestConnectionBrief
            {
                IsCustomer = isCustomer,
                Children = childrenIdsAndNames,
                CustomerName = customerName,
                MspName = mspName,
                ConnectionStatus = (int)mspStatus.ConnectionStatus,
                DisconnectedReason = (int)mspStatus.DisconnectedReason,
                CustomerId = customerId,
                IsMspAccount = isMspAccount,
                NoChildren = noChildren
            };
        }
    }
}
