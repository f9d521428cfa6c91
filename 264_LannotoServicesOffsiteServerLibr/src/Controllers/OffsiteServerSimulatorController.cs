/*
 * Simulates an offsite server operation without transferring anything. StartDoWork reports a
 * rising progress count once per second until AbortPending is set, and EndDoWork sets that flag
 * and returns fixed success figures; instructions are only logged. StartDoWork must run before
 * EndDoWork, because the result casts startTime, which stays null until then.
 */
using System;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Logging;
using System.Threading;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;

namespace Lannoto.Services.OffsiteServer.Library.Controllers {
    internal class OffsiteServerSimulatorController : BaseOffsiteServerOperationController {
        private DateTime? startTime;

        public OffsiteServerSimulatorController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logger) :
            base(job, providerFactory, logger) {

        }
        protected override void StartDoWork() {
            Logger.Trace("OffsiteServerSimulatorController.StartDoWork", "Start...");
            startTime = DateTime.Now;
            int progress = 0;
            // The only exit is AbortPending becoming true, for example through EndDoWork; the flag
            // is checked once per second, so stopping can take up to a second.
            while (true) {
                if (AbortPending) {
                    break;
                }
                Thread.Sleep(1000);
                // Total is int.MaxValue, so the simulated job never reaches completion; Current
                // counts loop passes, starting at 0.
                SetProgressObject(new BaseProgressObject {
                    Current = progress,
                    Total = int.MaxValue
                }, false);
                Logger.Trace("OffsiteServerSimulatorController.StartDoWork", string.Format("Simulating Controller for Job ID: {0} - Progress {1}/{2}", Job.ID, progress, int.MaxValue));
                Console.WriteLine(string.Format("Simulating Controller for Job ID: {0} - Progress {1}/{2}", Job.ID, progress, int.MaxValue));
                progress++;
            }
        }
        protected override BaseOperationResult EndDoWork() {
            Logger.Trace("OffsiteServerSimulatorController.EndDoWork", "Ending work for Job ID: " + Job.ID);
            Console.WriteLine("Ending work for Job ID: " + Job.ID);
            AbortPending = true;
            var endTime = DateTime.Now;
            // Both durations are the same whole seconds with the fraction dropped, so 2.9 s gives
            // 2; the sizes are fixed at 100,000,000 treated and 200,000,000 original.
            return new BaseOperationResult {
                TimeStarted = startTime,
                TimeEnded = endTime,
                ActiveDuration = (long)endTime.Subtract((DateTime)startTime).TotalSeconds,
                TotalDuration = (long)endTime.Subtract((DateTime)startTime).TotalSeconds,
                JobResult = BaseResult.Succeeded,
                VssResult = SnapshotResult.Skipped,
                TreatedSizeProcessed = 100 * 1000000,
                OriginalSizeProcessed = 200 * 1000000
            };
        }
        protected override InstructionResponse ProcessInstructionDoWork(string instructionType, string instructionJsonPayload) {
            // Logs the instruction up to 20 times, once per second, so a call takes about 20
            // seconds unless AbortPending cuts it short; the response is returned empty.
            for (int i = 0; i < 20; i++) {
                if (AbortPending) {
                    break;
                }
                Thread.Sleep(1000);
                Logger.Trace("ProcessInstructionDoWork", "New Instruction for Job ID: " + Job.ID + " - Instruction: " + instructionType + " > " + instructionJsonPayload);
                Console.WriteLine("New Instruction for Job ID: " + Job.ID + " - Instruction: " + instructionType + " > " + instructionJsonPayload);
            }
            return new InstructionResponse {
            };
        }
    }
}
