/*
 * Keeps track of the service user accounts stored in the config database, keyed by host ID. A null
 * or blank host is stored under LOCALHOST. GetLastUserOrConstructNewIfNecessary either reuses the
 * stored user for a host and touches its LastUsed time, or hands off to ConstructAndGetNext.
 * ConstructAndGetNext picks a random user name that no Windows account already uses and stores it
 * with a generated credential. Each operation opens its own config unit of work: reads open it
 * with true, and writes open it with false and call SaveChanges before it is disposed.
 */
namespace Lannoto.Providers.DriveManagement
{
	using System;
	using System.Linq;
	using System.Reflection;
	using Lannoto.Base.Utilities.Authentication;
	using Lannoto.Contracts.Data.Config;
	using Lannoto.Contracts.Interfaces.Config;
	using Lannoto.Contracts.Interfaces.DriveManagement;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Vmb.SharedContracts.Data.Config;
	using System.Web.Security;
	using Credential = Lannoto.Vmb.SharedContracts.Data.Config.Credential;
	using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
	using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;

	public class LannotoUsersProvider : ILannotoUsersProvider
	{
		private readonly IConfig config;
		private readonly ILogProvider logProvider;

		public LannotoUsersProvider(
			IConfig config,
            ILogProvider logProvider)
		{
			this.config = config;
			// A missing log provider is replaced with a blank one, so logging calls need no null
			// checks elsewhere.
			this.logProvider = logProvider ??
				new BlankLogProvider();
		}

		public LannotoUser GetLastUserOrConstructNewIfNecessary(Host host)
		{
			LannotoUser user = this.GetLast(host);

			// Only a user with a non-empty ID counts as existing; anything else leads to creating
			// a new one.
			if (user != null && !string.IsNullOrEmpty(user.ID))
			{
				this.Log(
					MethodBase.GetCurrentMethod().Name,
					string.Format(
						"Existing Vellarel User: {0} found. Updating last accessed",
						user.ID));

				using (var configUow = this.config.GetConfigUow(false))
				{
					// The timestamp is local time, and it is set and saved in a separate write
					// unit of work after the read in GetLast has closed.
					user.LastUsed = DateTime.Now;

					configUow.LannotoUsers.Update(user);
					configUow.SaveChanges();

					this.Log(MethodBase.GetCurrentMethod().Name, "Last accessed date updated");
				}

				return user;
			}
			else
			{
				this.Log(
					MethodBase.GetCurrentMethod().Name,
					"Existing Vellarel User not found. Constructing the next one");

				return this.ConstructAndGetNext(host);
			}
		}

		public LannotoUser GetLast(Host host)
		{
			LannotoUser user;

			using (var configUow = this.config.GetConfigUow(true))
			{
				// A null host is looked up under the LOCALHOST key, matching how
				// ConstructAndGetNext stores users for a null host. The first match returned by
				// the repository is taken.
				user = host == null ? configUow.LannotoUsers.GetByHostIdOrLocalhost("LOCALHOST", true).FirstOrDefault() :
				configUow.LannotoUsers.GetByHostIdOrLocalhost(host.ID, true).FirstOrDefault();
			}

			if (user != null && !string.IsNullOrEmpty(user.ID))
			{
				this.Log(MethodBase.GetCurrentMethod().Name, "Existing Vellarel User: " + user.ID + " found");

				return user;
			}
			else
			{
				this.Log(MethodBase.GetCurrentMethod().Name, "Existing Vellarel User not found");
				return null;
			}
		}

		public LannotoUser GetLast(string hostId)
		{
			LannotoUser user;

			using (var configUow = this.config.GetConfigUow(true))
			{
				// Blank or whitespace host IDs also fall back to "LOCALHOST", matching
				// SaveLannotoUser.
				user = string.IsNullOrWhiteSpace(hostId) ? configUow.LannotoUsers.GetByHostIdOrLocalhost("LOCALHOST", true).FirstOrDefault() :
				configUow.LannotoUsers.GetByHostIdOrLocalhost(hostId, true).FirstOrDefault();
			}

			if (!string.IsNullOrEmpty(user?.ID))
			{
				this.Log(MethodBase.GetCurrentMethod().Name, "Existing Vellarel User: " + user.ID + " found");

				return user;
			}
			else
			{
				this.Log(MethodBase.GetCurrentMethod().Name, "Existing Vellarel User not found");
				return null;
			}
		}

		public LannotoUser ConstructAndGetNext(Host host)
		{
			// Names are drawn at random with replacement, so a name can repeat and the loop can
			// give up while some names are still free.
			var random = new Random();

			string username;
			int loopCount = 0;

			do
			{
				// Random.Next excludes its upper bound, so names run from VellarelUser_1 to
				// VellarelUser_9998.
				username = $"VellarelUser_{random.Next(1, 9999)}";
				this.Log(MethodBase.GetCurrentMethod().Name, $"Username to use: {username}");
				// The old count is compared before increment, so the 10000th drawn name throws
				// before its account check, which means at most 9999 names are checked.
				if (loopCount++ == 9999)
				{
					this.Log(MethodBase.GetCurrentMethod().Name, "All users already exist. Cannot create user");
					var ex = new Exception("ALTERR_ALTAROUSERSPROVIDER_001");
					throw ex;
				}
			}
			while (WindowsUser.AccountExists(username));

			// Password is 25 characters long with at least 10 special characters
			var credential = new UserAccountCredential(
				Guid.NewGuid().ToString(),
				username,
				Membership.GeneratePassword(25, 10));

			// Only a config record is stored here; this method checks for existing Windows
			// accounts but creates none.
			var lannotoUserConfig = new LannotoUser
			{
				Credentials = credential,
				HostIdOrLocalhost = host == null ? "LOCALHOST" : host.ID,
				LastUsed = DateTime.Now
			};

			using (var configUow = this.config.GetConfigUow(false))
			{
				configUow.LannotoUsers.Create(lannotoUserConfig);
				configUow.SaveChanges();
				this.Log(MethodBase.GetCurrentMethod().Name, "Vellarel user saved to Config DB");
			}

			return lannotoUserConfig;
		}

		public LannotoUser SaveLannotoUser(Credential credential, string hostIdOrLocalhost)
		{
			// The caller supplies the credential, and a blank host ID is stored as LOCALHOST, the
			// same key the GetLast overloads search.
			var lannotoUserConfig = new LannotoUser
			{
				Credentials = credential,
				HostIdOrLocalhost = string.IsNullOrWhiteSpace(hostIdOrLocalhost) ? "LOCALHOST" : hostIdOrLocalhost,
				LastUsed = DateTime.Now
			};

			using (var configUow = this.config.GetConfigUow(false))
			{
				configUow.LannotoUsers.Create(lannotoUserConfig);
				configUow.SaveChanges();
				this.Log(MethodBase.GetCurrentMethod().Name, "Vellarel user saved to Config DB");
			}

			return lannotoUserConfig;
		}

		private void Log(string type, string text, Exception ex = null)
		{
			if (this.logProvider == null)
			{
				return;
			}

			// The exception overload is used only when an exception is given; both calls label the
			// entry with this type's name and the calling method's name.
			if (ex == null)
			{
				this.logProvider.Trace(
					this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), type),
					text);
				return;
			}

			this.logProvider.Trace(
				this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), type),
				text,
				ex);
		}
	}
}
