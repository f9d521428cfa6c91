/*
 * Builds the backup agent's Windsor container from its own assembly's installers, sets up the
 * store inception, and checks that a manual OptimizeOffsite job for a new folder location goes to
 * the optimization controller, whose DoWork ends in Success. xUnit makes a new instance for each
 * test, so the constructor and Dispose frame the test: Dispose releases the inception, disposes
 * the container and removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Providers.SblStore;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The engine's manual RDF shrink (AgentService.StartRdfShrink) sends the local backup agent a
    /// job of type OptimizeOffsite; the agent's controller manager (273's container, as the agent
    /// builds it) runs it with the backup location optimization controller.
    /// </summary>
    public class RdfShrinkTests : IDisposable
    {
        private readonly IWindsorContainer agent = new WindsorContainer();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "engine-tests-rdf-" + Guid.NewGuid().ToString("N"));

        public RdfShrinkTests()
        {
            BackupAgentStartupHelper.BackupAgentServiceName = "1";
            // The typed factory facility must be added before Install, so installers that register
            // typed factories find it.
            agent.AddFacility<TypedFactoryFacility>();
            agent.Install(FromAssembly.Named("Lannoto.Services.BackupAgent"));
            // The profile folder provider is resolved by component name; the inception set up here
            // is released in Dispose.
            SblStoreHelper.InitializeInception(agent.Resolve<IProfileFolderProvider>("ProfileFolderProvider"), true, true);
        }

        [Fact]
        public void ShrinkJobOfTheEngineOptimizesAFolderLocation()
        {
            Directory.CreateDirectory(folder);
            // The drive is the longest drive name that prefixes the folder, i.e. its mount point:
            // "/" and "/tmp/" both prefix "/tmp/x", and "/tmp/" wins.
            var drive = Lannoto.Base.Drives.LocalDrives.GetLogicalDrivesSync()
                .Where(d => folder.StartsWith(d.Name, StringComparison.Ordinal)).OrderBy(d => d.Name.Length).Last();
            // Directory is stored relative to the drive: the drive name's length is cut from the
            // front of the folder path.
            var location = new LocalBackupLocation
            {
                ID = "location-rdf", BackupLocationPoolId = "pool-rdf", VolumeSerialNumber = drive.VolumeSerialNumber,
                DeviceId = drive.DeviceId, Directory = folder.Substring(drive.Name.Length)
            };
            var job = new Job
            {
                ID = Guid.NewGuid().ToString(),
                JobType = new JobType { OperationType = JobOperationType.OptimizeOffsite, SubOperationType = JobSubOperationType.Undefined },
                TriggerType = TriggerType.Manual,
                OperationParameters = new BackupLocationOptimizationParameters { BackupLocation = location, RootFolderName = "VMB9" },
                PreloadedConfig = new BackupLocationOptimizationPreloadedConfig
                {
                    BackupLocationPool = new BackupLocationPool { ID = "pool-rdf" },
                    StoreServiceDetails = new SblStoreServiceDetails(Guid.NewGuid())
                }
            };

            // The controller manager is resolved by name and picks the controller from the job's
            // operation type.
            var controller = agent.Resolve<IOperationControllerManager>("OperationControllerManager").GetOperationControllerInstance(job);

            Assert.IsType<CdpBackupLocationOptimizationController>(controller);
            // DoWork is non-public, so it is invoked directly by reflection and its result read at
            // once.
            var result = (BaseOperationResult)controller.GetType().GetMethod("DoWork", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, null);
            Assert.Equal(BaseResult.Success, result.JobResult);
        }

        public void Dispose()
        {
            SblStoreHelper.ReleaseInception();
            agent.Dispose();
            // A recursive delete, since the job may leave files in the folder.
            Directory.Delete(folder, true);
        }
    }
}
