/*
 * Bundles a job with its controller and schedule and collects event subscriptions, so that Release
 * can dispose them all and drop the references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Services.OffsiteServer.Library.Managers.Contracts
{
    public class JobInfoItem : Releasable
    {
        private readonly Stack<IDisposable> subsciptions = new Stack<IDisposable>();
        public IOperationController OperationController;
        public Job Job;
        public BackupLocationSchedule LocationSchedule;
        public bool HasPriority;

        public void AddEventSubscription(IDisposable subscription)
        {
            subsciptions.Push(subscription);
        }

        public override void Release()
        {
            // Subscriptions are disposed in reverse order of registration, because the stack pops
            // the most recent one first.
            while (subsciptions.Any())
                subsciptions.Pop().Dispose();
            subsciptions.Clear();

            OperationController = null;
            LocationSchedule = null;
            Job = null;
        }
    }
}
