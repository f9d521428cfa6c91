/*
 * Converts an MSP client status record into the two brief objects the UI receives. One brief
 * describes the selected end user and the entity that manages it; the other describes the result
 * of a connection test. Both methods copy the connection status and disconnect reason as integers.
 * When the details they need are missing, they return a brief holding only those two values. Both
 * methods share one helper that joins an entity's name with its display name, and no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class MspMapper
    {
        /// <summary>
        /// If either value is null or empty, or the two are equal ignoring case, the name is
        /// returned unchanged. Otherwise the display name is added in parentheses: "Acme" and "ACME
        /// Ltd" give "Acme (ACME Ltd)", while "Acme" and "acme" give "Acme". An empty name gives an
        /// empty result even when a display name is set.
        /// </summary>
        private static string ComputeCustomerName(string name, string displayName)
        {
            var customerName = name;
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(displayName) &&
                !name.Equals(displayName, StringComparison.OrdinalIgnoreCase))
            {
                customerName = name + " (" + displayName + ")";
            }
            return customerName;
        }

        public static MspStatusBrief Map(MspStatus mspStatus)
        {
            // Without details or a selected end user there is nothing to resolve, so only the two
            // status values are returned.
            if (mspStatus.MspDetails == null ||
                mspStatus.SelectedEndUserId == null)
            {
                return new MspStatusBrief
                {
                    ConnectionStatus = (int) mspStatus.ConnectionStatus,
                    DisconnectedReason = (int) mspStatus.DisconnectedReason
                };
            }

            EntityDetails selectedEnduserEntityDetails;
            // The selected end user is looked for first in the requested entity, then by Id among
            // the child entities.
            if (mspStatus.MspDetails.RequestedEntityDetails != null &&
                mspStatus.MspDetails.RequestedEntityDetails.Id == mspStatus.SelectedEndUserId)
            {
                selectedEnduserEntityDetails = mspStatus.MspDetails.RequestedEntityDetails;
            }
            else
            {
                selectedEnduserEntityDetails = mspStatus.MspDetails.ChildEntitiesDetails == null
                    ? null
                    : mspStatus.MspDetails.ChildEntitiesDetails.FirstOrDefault(
                        x => x.Id.Equals(mspStatus.SelectedEndUserId));
            }

            // A selected Id that matches no entity also gets the status-only brief.
            if (selectedEnduserEntityDetails == null)
            {
                return new MspStatusBrief
                {
                    ConnectionStatus = (int) mspStatus.ConnectionStatus,
                    DisconnectedReason = (int) mspStatus.DisconnectedReason
                };
            }

            // The managing entity is whichever of the requested or parent entity has the end
            // user's ParentEntityId as its Id. If neither matches, this empty instance stays, so
            // each ?? below falls back to the end user's own values.
            var mspEntityDetails = new EntityDetails();
            if (mspStatus.MspDetails.RequestedEntityDetails != null &&
                mspStatus.MspDetails.RequestedEntityDetails.Id == selectedEnduserEntityDetails.ParentEntityId)
            {
                mspEntityDetails = mspStatus.MspDetails.RequestedEntityDetails;
            }
            else if (mspStatus.MspDetails.ParentEntityDetails != null &&
                     mspStatus.MspDetails.ParentEntityDetails.Id == selectedEnduserEntityDetails.ParentEntityId)
            {
                mspEntityDetails = mspStatus.MspDetails.ParentEntityDetails;
            }

            var customerName = ComputeCustomerName(selectedEnduserEntityDetails.Name,
                selectedEnduserEntityDetails.DisplayName);

            return new MspStatusBrief
            {
                ConnectionStatus = (int) mspStatus.ConnectionStatus,
                DefaultContactEmail = selectedEnduserEntityDetails.DefaultContactEmail,
                DisconnectedReason = (int) mspStatus.DisconnectedReason,
                DisplayName = mspEntityDetails.DisplayName ?? customerName,
                Id = mspEntityDetails.Id ?? selectedEnduserEntityDetails.Id,
                Name = mspEntityDetails.Name ?? customerName,
                EntityTypeCode = mspEntityDetails.EntityTypeCode ?? selectedEnduserEntityDetails.EntityTypeCode,
                CustomerName = customerName,
                CustomerId = selectedEnduserEntityDetails.Id,
            };
        }

        public static MspTestConnectionBrief MapTestConnection(MspStatus mspStatus)
        {
            // Everything below depends on the requested entity, so without it only the two status
            // values are returned.
            if (mspStatus.MspDetails == null || mspStatus.MspDetails.RequestedEntityDetails == null)
            {
                return new MspTestConnectionBrief
                {
                    ConnectionStatus = (int)mspStatus.ConnectionStatus,
                    DisconnectedReason = (int)mspStatus.DisconnectedReason
                };
            }

            var isCustomer = false;
            var isMspAccount = false;

            string customerId = null;
            var customerName = string.Empty;
            var mspName = string.Empty;
            var children = new List<KeyValuePair<string, string>>();
            var noChildren = false;

            // The requested entity's type code chooses the result. "USR" means a single customer
            // and "MSP" a managing account. Any other code leaves both flags and NoChildren false,
            // the customer Id null, the names empty and the child list empty.
            if (mspStatus.MspDetails.RequestedEntityDetails.EntityTypeCode == "USR")
            {
                isCustomer = true;

                var cName = ComputeCustomerName(mspStatus.MspDetails.RequestedEntityDetails.Name, mspStatus.MspDetails.RequestedEntityDetails.DisplayName);

                customerName = cName;
                customerId = mspStatus.MspDetails.RequestedEntityDetails.Id;
                // Unlike the empty default, the MSP name becomes null when there is no parent
                // entity.
                mspName = mspStatus.MspDetails.ParentEntityDetails == null
                    ? null
                    : mspStatus.MspDetails.ParentEntityDetails.Name;
            }
            else if (mspStatus.MspDetails.RequestedEntityDetails.EntityTypeCode == "MSP")
            {
                // In the MSP branch the customer name stays null unless exactly one child exists.
                customerName = null;
                isMspAccount = true;

                mspName = mspStatus.MspDetails.RequestedEntityDetails.Name;

                // With exactly one child, that child is reported directly as the customer and the
                // child list stays empty.
                if (mspStatus.MspDetails.ChildEntitiesDetails != null && mspStatus.MspDetails.ChildEntitiesDetails.Count == 1)
                {
                    var singleEnduserWithoutDisplayNameFlag = mspStatus.MspDetails.ChildEntitiesDetails.First();
                    customerId = singleEnduserWithoutDisplayNameFlag.Id;
                    var cName = ComputeCustomerName(singleEnduserWithoutDisplayNameFlag.Name, singleEnduserWithoutDisplayNameFlag.DisplayName);

                    customerName = cName;

                    isCustomer = true;
                }
                else if (mspStatus.MspDetails.ChildEntitiesDetails != null)
                {
                    // An empty child list sets NoChildren, as a missing one does in the last
                    // branch.
                    if (!mspStatus.MspDetails.ChildEntitiesDetails.Any())
                    {
                        noChildren = true;
                    }
                    else
                    {
                        children.AddRange(
                            mspStatus.MspDetails.ChildEntitiesDetails.Select(
                                child =>
                                    new KeyValuePair<string, string>(child.Id,
                                        ComputeCustomerName(child.Name, child.DisplayName))));

                        // Names are lower-cased before comparison, so capitalisation does not
                        // affect the order given by NaturalSort.
                        children.Sort((x, y) =>
                            new NaturalSort().Compare(x.Value.ToLower(), y.Value.ToLower()));
                    }
                }
                else
                {
                    noChildren = true;
                }
            }

            // Children is never null here; when no children were listed it is just empty.
            return new MspTestConnectionBrief
            {
                IsCustomer = isCustomer,
                Children = children,
                CustomerName = customerName,
                MspName = mspName,
                ConnectionStatus = (int) mspStatus.ConnectionStatus,
                DisconnectedReason = (int) mspStatus.DisconnectedReason,
                CustomerId = customerId,
                IsMspAccount = isMspAccount,
                NoChildren = noChildren
            };
        }
    }
}
