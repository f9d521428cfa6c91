using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// The one-contract services (the engine's IAgentService, the older engine's, the controller's
    /// IUserInterfaceService) are each hosted and called as a single WCF contract made of their
    /// parts: WCF takes every part's operations into it, and refuses a contract in which two
    /// parts name the same operation.
    /// </summary>
    public class ContractTests
    {
        [Theory]
        [InlineData(typeof(Lannoto.Services.Agent.Interface.IAgentService))]
        [InlineData(typeof(Lannoto.Agent.Interface.IAgentService))]
        [InlineData(typeof(Lannoto.Services.UserInterface.Interface.IUserInterfaceService))]
        public void EveryPartsOperationIsInTheServiceContractOnce(Type contract)
        {
            var partOperations = contract.GetInterfaces()
                .SelectMany(part => part.GetMethods())
                .Where(method => method.IsDefined(typeof(OperationContractAttribute), false))
                .Select(method => method.Name)
                .ToList();

            var operations = ContractDescription.GetContract(contract).Operations.Select(operation => operation.Name).ToList();

            Assert.Equal(partOperations.Distinct().Count(), partOperations.Count);
            Assert.Equal(partOperations.OrderBy(name => name), operations.OrderBy(name => name));
        }
    }
}
