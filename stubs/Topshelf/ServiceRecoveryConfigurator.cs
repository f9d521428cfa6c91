// Stands in for Topshelf: service recovery, which Windows' service manager applies; a console run
// has no service manager to apply it.
namespace Topshelf
{
    public class ServiceRecoveryConfigurator
    {
        public ServiceRecoveryConfigurator RestartService(int delayInMinutes)
        {
            return this;
        }

        public ServiceRecoveryConfigurator SetResetPeriod(int days)
        {
            return this;
        }
    }
}
