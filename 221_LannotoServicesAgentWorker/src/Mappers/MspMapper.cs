/*
 * Flattens an MSP status record from the client contract into two brief DTOs. One describes a
 * selected end user and its parent entity; the other summarizes a test connection. Both fall back
 * to a brief carrying only the connection fields when the entity details they need are absent. A
 * shared helper builds the customer label used by both mappers. The class is static and keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Worker.Helpers;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// MSP mapper for mapping MspStatus to MspStatusBrief.
    /// </summary>
    public static class MspMapper
    {
        /// <summary>
        /// Builds a customer label: name "Acme" with displayName "ACME Ltd" gives "Acme (ACME
        /// Ltd)", while "Acme" with "ACME" gives just "Acme" because the comparison ignores case; a
        /// null or empty name is returned as it is, even when displayName is set.
        /// </summary>
        private static string ComputeCustomerName(string name, string displayName)
        {
            string customerName = name;
            if (!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(displayName) && !name.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                customerName = name + " (" + displayName + ")";
            return customerName;
        }

        /// <summary>
        /// Resolves the selected end user from the requested entity or the children, then looks for
        /// its parent among the requested and parent entities; parent fields take priority in the
        /// result. mspStatus itself must not be null.
        /// </summary>
        public static Contracts.Dto.MspStatusBrief Map(Contracts.Data.MspClient.MspStatus mspStatus)
        {
            // Without details or a selected id there is no entity to describe, so only the
            // connection fields are copied.
            if (mspStatus.MspDetails == null || mspStatus.SelectedEndUserId == null)
            {
                return new MspStatusBrief
                {
                    ConnectionStatus = (int)mspStatus.ConnectionStatus,
                    MinutesToReconnect = mspStatus.MinutesToReconnect,
                    DisconnectedReason = (int)mspStatus.DisconnectedReason
                };
            }

            EntityDetails selectedEndUser;
            // The requested entity is used when its id matches; otherwise the children are
            // searched, and a null child list leaves selectedEndUser null through the
            // null-conditional.
            if (mspStatus.MspDetails.RequestedEntityDetails != null &&
                mspStatus.MspDetails.RequestedEntityDetails.Id == mspStatus.SelectedEndUserId)
            {
                selectedEndUser = mspStatus.MspDetails.RequestedEntityDetails;
            }
            else
            {
                selectedEndUser = mspStatus.MspDetails.ChildEntitiesDetails
                    ?.FirstOrDefault(x => x.Id.Equals(mspStatus.SelectedEndUserId));
            }

            // The selected id may match neither the requested entity nor any child, which yields
            // the same connection-only brief as above.
            if (selectedEndUser == null)
            {
                return new MspStatusBrief
                {
                    ConnectionStatus = (int)mspStatus.ConnectionStatus,
                    MinutesToReconnect = mspStatus.MinutesToReconnect,
                    DisconnectedReason = (int)mspStatus.DisconnectedReason
                };
            }

            // Used as is when neither check below matches; any property left null on it makes the
            // ?? fallbacks in the result take the end user's value.
            var parentEntity = new EntityDetails();
            // The requested entity is checked before the parent entity, so it wins if both carry
            // the matching id.
            if (mspStatus.MspDetails.RequestedEntityDetails != null &&
                mspStatus.MspDetails.RequestedEntityDetails.Id ==
                selectedEndUser.ParentEntityId)
            {
                parentEntity = mspStatus.MspDetails.RequestedEntityDetails;
            }
            else if (mspStatus.MspDetails.ParentEntityDetails != null &&
                     mspStatus.MspDetails.ParentEntityDetails.Id ==
                     selectedEndUser.ParentEntityId)
            {
                parentEntity = mspStatus.MspDetails.ParentEntityDetails;
            }

            var customerName = ComputeCustomerName(selectedEndUser.Name, selectedEndUser.DisplayName);

            // Id, Name, DisplayName and EntityTypeCode describe the parent when one was found,
            // while CustomerId and CustomerName always describe the selected end user.
            return new MspStatusBrief
            {
                MinutesToReconnect = mspStatus.MinutesToReconnect,
                ConnectionStatus = (int)mspStatus.ConnectionStatus,
                DefaultContactEmail = selectedEndUser.DefaultContactEmail,
                DisconnectedReason = (int)mspStatus.DisconnectedReason,
                DisplayName = parentEntity.DisplayName ?? customerName,
                Id = parentEntity.Id ?? selectedEndUser.Id,
                Name = parentEntity.Name ?? customerName,
                EntityTypeCode = parentEntity.EntityTypeCode ?? selectedEndUser.EntityTypeCode,
                CustomerName = customerName,
                CustomerId = selectedEndUser.Id,
                ManagedByVellaRel = mspStatus.MspDetails.ManagedByVellaRel
            };
        }

        /// <summary>
        /// Classifies the requested entity by type code: "USR" means it is itself the customer,
        /// "MSP" means it is the provider whose customer is its only child. Any other code keeps
        /// both flags false, customerId null and the names empty.
        /// </summary>
        public static Contracts.Dto.MspTestConnectionBrief MapTestConnection(Contracts.Data.MspClient.MspStatus mspStatus)
        {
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
            var childrenList = new List<KeyValuePair<string, string>>();
            var noChildren = false;

            // RequestedEntityDetails is present here; a null one returned only the connection state above.
            if (mspStatus.MspDetails.RequestedEntityDetails.EntityTypeCode == "USR")
            {
                isCustomer = true;
                customerName = ComputeCustomerName(mspStatus.MspDetails.RequestedEntityDetails.Name, mspStatus.MspDetails.RequestedEntityDetails.DisplayName);
                customerId = mspStatus.MspDetails.RequestedEntityDetails.Id;
                // For a customer the MSP name is the parent's display name, or null when no parent
                // is present.
                mspName = mspStatus.MspDetails.ParentEntityDetails == null
                    ? null
                    : mspStatus.MspDetails.ParentEntityDetails.DisplayName;
            }
            else if (mspStatus.MspDetails.RequestedEntityDetails.EntityTypeCode == "MSP")
            {
                // Stays null unless exactly one child exists, since a provider with several or no
                // children has no single customer.
                customerName = null;
                isMspAccount = true;
                mspName = mspStatus.MspDetails.RequestedEntityDetails.DisplayName;

                // Exactly one child becomes the customer directly, so Children stays empty and
                // NoChildren stays false.
                if (mspStatus.MspDetails.ChildEntitiesDetails != null &&
                    mspStatus.MspDetails.ChildEntitiesDetails.Count == 1)
                {
                    var child = mspStatus.MspDetails.ChildEntitiesDetails.First();
                    customerId = child.Id;
                    customerName = ComputeCustomerName(child.Name, child.DisplayName);
                    isCustomer = true;
                }
                else if (mspStatus.MspDetails.ChildEntitiesDetails != null)
                {
                    // A null list and an empty list both set NoChildren; with two or more
                    // children, CustomerId stays null and Children holds id and label pairs.
                    if (!mspStatus.MspDetails.ChildEntitiesDetails.Any())
                        noChildren = true;
                    else
                    {
                        childrenList.AddRange(mspStatus.MspDetails.ChildEntitiesDetails.Select(child =>
                            new KeyValuePair<string, string>(child.Id,
                                ComputeCustomerName(child.Name, child.DisplayName))));
                        // Labels are lowercased before comparison so ordering ignores case.
                        childrenList.Sort((x, y) => new NaturalSort().Compare(x.Value.ToLower(), y.Value.ToLower()));
                    }
                }
                else
                {
                    noChildren = true;
                }
            }

            // Children is always a list, empty unless the MSP branch found two or more children.
            return new MspTestConnectionBrief
            {
                IsCustomer = isCustomer,
                Children = childrenList,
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
