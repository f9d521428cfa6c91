/*
 * Holds one public interval field, which the constructor sets to 10000.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class SchedulerSettings
    {
        public SchedulerSettings()
        {
            SchedulerInterval = 10000;
        }
        public double SchedulerInterval;
    }
}
