/*
 * Tests how PayloadWorker turns a JSON array of portal instructions into an MSP event for the
 * agent. The payload is serialized with Json.NET exactly as the portal side would send it.
 * GetInstructionType reads the instruction kind. CreateMspEvent builds the event, its response and
 * its content. The second test covers a pass-through payload that carries two instructions.
 */
using System;
using System.Collections.Generic;
using Castle.DynamicProxy;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Providers.MspClient;
using Newtonsoft.Json;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Instructions;
using Xunit;

namespace MspClient.Tests
{
    /// <summary>
    /// How the MSP client turns a portal instruction into an event for the agent.
    /// </summary>
    public class InstructionHandlingTests
    {
        // Pass-through instructions need nothing from the provider factory; a proxy that answers
        // no call stands in for it.
        private static PayloadWorker Worker() =>
            new PayloadWorker(new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IProviderFactory>(), null);

        [Fact]
        public void AgentSideInstructionIsHandedToTheAgentWithASentToAgentResponse()
        {
            // Its PayloadSalt is compared after the round trip, which shows the content is the
            // deserialized instruction itself.
            var instruction = new ConfiguredRestorableDataInstruction();
            var payload = JsonConvert.SerializeObject(new[] { instruction });

            var worker = Worker();
            Assert.Equal(InstructionType.ConfiguredRestorableData, worker.GetInstructionType(payload));

            // The instruction id and browser id passed here come back in the response as
            // RespondToInstructionId and TargetClientId.
            var mspEvent = worker.CreateMspEvent(payload, "instr-1", "browser-7", ClientType.Agent);

            Assert.True(mspEvent.SendToAgentForFurtherProcessing);
            Assert.Equal(MspEventType.ConfiguredRestorableData, mspEvent.MspEventType);
            // The response is marked SentToAgent because the agent does the real handling.
            Assert.Equal(ResponseResult.SentToAgent, mspEvent.InstructionResponse.ResponseResult);
            Assert.Equal("instr-1", mspEvent.InstructionResponse.RespondToInstructionId);
            Assert.Equal("browser-7", mspEvent.InstructionResponse.TargetClientId);
            var content = Assert.Single(mspEvent.MspEventContent);
            Assert.Equal(instruction.PayloadSalt, ((ConfiguredRestorableDataInstruction)content).PayloadSalt);
        }

        [Fact]
        public void PassThroughPayloadWithMoreThanOneInstructionIsRefused()
        {
            var payload = JsonConvert.SerializeObject(new[] { new ConfiguredRestorableDataInstruction(), new ConfiguredRestorableDataInstruction() });

            // Assert.Throws requires exactly System.Exception, not a derived type.
            var error = Assert.Throws<Exception>(() => Worker().CreateMspEvent(payload, "instr-2", "browser-7", ClientType.Agent));

            // Both the outer and inner messages are compared as the codes given.
            Assert.Equal("ALTERR_PAYLOADWORKER_005", error.Message);
            Assert.Equal("ALTERR_STUB_SA_MSP", error.InnerException.Message);
        }
    }
}
