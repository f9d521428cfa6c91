/*
 * Reads and writes license rows in the License table, using a query builder from IDatabase and
 * commands from the repository context, and turns each row into a LicenseDetails object. Every
 * read runs Map on a row, and most reads also run MapTrialDatesEncrypted, which takes trial dates
 * from a separate protected-data repository that CustomField1 points to. Writes go the other way:
 * Create and Update first store the trial dates as protected data, then write its id along with
 * the column values built by MapLicenseValues. Upsert picks Create or Update by looking for a
 * non-deleted row with the same id. CleanUpLicense removes unreferenced rows with hand-written
 * SQL.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.Config.Helpers;

namespace Lannoto.Providers.Config.Repositories
{

	/// <summary>
	/// Repository for license rows. The base Repository supplies Context, used here to create
	/// commands and to trace, and RepositoryProvider, used here to reach the protected-data
	/// repository.
	/// </summary>
	public class Licenses : Repository<LicenseDetails>, ILicenses, ILicensesRead
	{

		/// <summary>
		/// Source of the query builder and of ParseDataRowMember, which Map uses for every column
		/// read. It is set once in the constructor and is never null after it.
		/// </summary>
		private readonly IDatabase database;

		#region " Constructor(s) "

		/// <summary>
		/// Rejects a null database with ArgumentNullException. The context and repositoryProvider
		/// arguments go straight to the base class.
		/// </summary>
		public Licenses( IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider )
			: base( context, repositoryProvider )
		{
			if ( database == null ) throw new ArgumentNullException( "database" );
			this.database = database;
		}
		#endregion

		#region " PROTECTED "

		/// <summary>
		/// Copies one row into licenseDetails, column by column. Nullable columns are tested
		/// against DBNull before parsing, so each gets its own default: dates become null, most
		/// flags false, counts 0 and enums a fixed member. Order matters in three places: AllowCdp
		/// and AllowGfs read the Edition set above them, AllowCloudBackup may read another flag's
		/// column, and the version fix-ups at the end read Type and Version.
		/// </summary>
		protected override void Map( System.Data.IDataRecord record, LicenseDetails licenseDetails )
		{
			// Enum.Parse with ignoreCase true accepts either a member name or a numeric string, so
			// the integer that MapLicenseValues writes as (int)Edition parses back to the same
			// member.
			licenseDetails.Edition = (LicenseKeyEdition)System.Enum.Parse( typeof( LicenseKeyEdition ), this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.Edition.Name], false ), true );
			licenseDetails.LicenseId = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.LicenseId.Name], false );
			licenseDetails.LicenseKey = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.LicenseKey.Name], false );
			licenseDetails.SignedLicenseKey = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.SignedLicenseKey.Name], false );
			licenseDetails.SponserText = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.SponserText.Name], false );
			licenseDetails.SponserUrl = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.SponserUrl.Name], false );
			licenseDetails.SponsorLogo = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.SponsorLogo.Name], false );
			// The DBNull test must run before ParseDataRowMember, so an empty column yields a null
			// ValidTill instead of being parsed as a DateTime. ExpiryDate below follows the same
			// pattern.
			licenseDetails.ValidTill = record[Lannoto.Providers.Config.Helpers.Schema.License.ValidTill.Name].Equals( DBNull.Value ) ? ( DateTime? ) null : ( DateTime? ) this.database.ParseDataRowMember<DateTime>( record[Lannoto.Providers.Config.Helpers.Schema.License.ValidTill.Name], false );
			licenseDetails.ExpiryDate = record[Lannoto.Providers.Config.Helpers.Schema.License.ExpiryDate.Name].Equals( DBNull.Value ) ? ( DateTime? ) null : ( DateTime? ) this.database.ParseDataRowMember<DateTime>( record[Lannoto.Providers.Config.Helpers.Schema.License.ExpiryDate.Name], false );
			licenseDetails.ResolvedSponsorLogoPath = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.ResolvedSponsorLogoPath.Name], false );
			licenseDetails.TechnicalContact = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.TechnicalContact.Name], false );
			// The && short-circuits, so a DBNull column gives false without calling
			// ParseDataRowMember. Otherwise the stored integer goes through Convert.ToBoolean,
			// where any nonzero value is true.
			licenseDetails.DefaultLicense = !record[Lannoto.Providers.Config.Helpers.Schema.License.DefaultLicense.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.DefaultLicense.Name], false ) );
			licenseDetails.AutoRenewOn = !record[Lannoto.Providers.Config.Helpers.Schema.License.AutoRenewOn.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AutoRenewOn.Name], false ) );
			licenseDetails.ActivationsAllowed = this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.ActivationsAllowed.Name], false );
			licenseDetails.AllowedGuests = this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowedHyperVGuests.Name], false );
			licenseDetails.AllowedBackInTimeRestore = this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowedBackInTimeRestore.Name], false );
			// These feature flags have no DBNull test. Each column value is read as an integer,
			// and any nonzero value becomes true.
			licenseDetails.AllowRestoreAs = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowRestoreAs.Name], false ) );
			licenseDetails.AllowRestoreImport = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowRestoreImport.Name], false ) );
			licenseDetails.AllowFileLevelRestore = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowFileLevelRestore.Name], false ) );
			licenseDetails.AllowClusterSupport = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowClusterSupport.Name], false ) );
			licenseDetails.AllowEncryption = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowEncryption.Name], false ) );
			licenseDetails.AllowExchangeRestore = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowExchangeRestore.Name], false ) );
			licenseDetails.AllowOffsiteCopies = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowOffsiteCopies.Name], false ) );
			licenseDetails.AllowCentralManagementConsole = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCentralManagementConsole.Name], false ) );
			// new Version needs a string of two to four dot-separated numbers, such as the
			// Version.ToString() text written by MapLicenseValues. For a two-part string such as
			// "3.1", Build comes back as -1, which the check at the end of Map handles.
			licenseDetails.Version = new Version( this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.Version.Name], false ) );
			licenseDetails.Deactivated = !record[Lannoto.Providers.Config.Helpers.Schema.License.Deactivated.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Boolean>( record[Lannoto.Providers.Config.Helpers.Schema.License.Deactivated.Name], false ) );
			licenseDetails.DeactivationDate = record[Lannoto.Providers.Config.Helpers.Schema.License.DeactivationDate.Name].Equals( DBNull.Value ) ? ( DateTime? ) null : ( DateTime? ) this.database.ParseDataRowMember<DateTime>( record[Lannoto.Providers.Config.Helpers.Schema.License.DeactivationDate.Name], false );
			licenseDetails.Spla = !record[Lannoto.Providers.Config.Helpers.Schema.License.Spla.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Boolean>( record[Lannoto.Providers.Config.Helpers.Schema.License.Spla.Name], false ) );
			licenseDetails.OfflineMode = !record[Lannoto.Providers.Config.Helpers.Schema.License.OfflineMode.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Boolean>( record[Lannoto.Providers.Config.Helpers.Schema.License.OfflineMode.Name], false ) );
			licenseDetails.Spla2 = !record[Lannoto.Providers.Config.Helpers.Schema.License.Spla2.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Boolean>( record[Lannoto.Providers.Config.Helpers.Schema.License.Spla2.Name], false ) );
			licenseDetails.Deleted = !record[Lannoto.Providers.Config.Helpers.Schema.License.Deleted.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Boolean>( record[Lannoto.Providers.Config.Helpers.Schema.License.Deleted.Name], false ) );
			// Unlike most flags, a missing AllowDeduplication value defaults to true.
			// AllowInstantBoot below does the same, while AllowCloudManagementConsole defaults to
			// false.
			licenseDetails.AllowDeduplication = record[Lannoto.Providers.Config.Helpers.Schema.License.AllowDeduplication.Name].Equals( DBNull.Value ) ? true : Convert.ToBoolean( this.database.ParseDataRowMember<bool>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowDeduplication.Name], false ) );
			licenseDetails.AllowInstantBoot = record[Lannoto.Providers.Config.Helpers.Schema.License.AllowInstantBoot.Name].Equals( DBNull.Value ) ? true : Convert.ToBoolean( this.database.ParseDataRowMember<bool>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowInstantBoot.Name], false ) );
			licenseDetails.AllowCloudManagementConsole = record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCloudManagementConsole.Name].Equals( DBNull.Value ) ? false : Convert.ToBoolean( this.database.ParseDataRowMember<bool>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCloudManagementConsole.Name], false ) );
			// When AllowCloudBackup is DBNull, it takes its value from the
			// AllowCloudManagementConsole column instead, so a row without a cloud backup value
			// inherits the console setting.
			licenseDetails.AllowCloudBackup = record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCloudBackup.Name].Equals( DBNull.Value ) ? Convert.ToBoolean( this.database.ParseDataRowMember<bool>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCloudManagementConsole.Name], false ) ) : Convert.ToBoolean( this.database.ParseDataRowMember<bool>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCloudBackup.Name], false ) );
			// AllowCdp is read from its column when present. When the column is DBNull, only the
			// Advanced edition gets true, and every other edition keeps whatever value
			// licenseDetails already held.
			if( !record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCdp.Name].Equals( DBNull.Value ) )
			{
				licenseDetails.AllowCdp = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowCdp.Name], false ) );
			}
			else if( licenseDetails.Edition == LicenseKeyEdition.Advanced )
			{
				// When customer updates from earlier versions we need to set the default value - CDP.
				licenseDetails.AllowCdp = true;
			}
			// Same rule as AllowCdp: a stored value wins, and a missing one becomes true only for
			// the Advanced edition.
			if( !record[Lannoto.Providers.Config.Helpers.Schema.License.AllowGfs.Name].Equals( DBNull.Value ) )
			{
				licenseDetails.AllowGfs = Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.AllowGfs.Name], false ) );
			}
			else if( licenseDetails.Edition == LicenseKeyEdition.Advanced )
			{
				// When customer updates from earlier versions we need to set the default value - GFS.
				licenseDetails.AllowGfs = true;
			}
			// SmaActive stays tri-state: it is null when the column is DBNull, so callers can tell
			// a value that was never set from false. In this class the SMA columns are written
			// only by UpdateSma, never by MapLicenseValues.
			licenseDetails.SmaActive = record[Lannoto.Providers.Config.Helpers.Schema.License.SmaActive.Name].Equals( DBNull.Value ) ? ( bool? )null : ( bool? )this.database.ParseDataRowMember<bool>( record[Lannoto.Providers.Config.Helpers.Schema.License.SmaActive.Name], false );
			// Defaults to false when the column is empty.
			licenseDetails.ExpiringSubscriptionNotificationSent = record[Lannoto.Providers.Config.Helpers.Schema.License.ExpiringSubscriptionNotificationSent.Name].Equals( DBNull.Value ) ? false : this.database.ParseDataRowMember<bool>( record[Lannoto.Providers.Config.Helpers.Schema.License.ExpiringSubscriptionNotificationSent.Name], false );
			licenseDetails.SmaExpiryDate = record[Lannoto.Providers.Config.Helpers.Schema.License.SmaExpiryDate.Name].Equals( DBNull.Value ) ? ( DateTime? )null : ( DateTime? )this.database.ParseDataRowMember<DateTime>( record[Lannoto.Providers.Config.Helpers.Schema.License.SmaExpiryDate.Name], false );
			licenseDetails.RefreshKeyExpiryDate = record[Lannoto.Providers.Config.Helpers.Schema.License.RefreshKeyExpiryDate.Name].Equals( DBNull.Value ) ? ( DateTime? )null : ( DateTime? )this.database.ParseDataRowMember<DateTime>( record[Lannoto.Providers.Config.Helpers.Schema.License.RefreshKeyExpiryDate.Name], false );
			// An empty Type column gives default(LicenseType), the enum value zero. Otherwise the
			// stored integer or name is parsed case-insensitively.
			licenseDetails.Type = record[Lannoto.Providers.Config.Helpers.Schema.License.Type.Name].Equals( DBNull.Value ) ? default( LicenseType ) : (LicenseType) System.Enum.Parse( typeof( LicenseType ), this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.Type.Name], false ), true );
			licenseDetails.ResetLicenseUsageAllowedAfter = record[Lannoto.Providers.Config.Helpers.Schema.License.ResetLicenseUsageAllowedAfter.Name].Equals( DBNull.Value ) ? ( DateTime? )null : ( DateTime? )this.database.ParseDataRowMember<DateTime>( record[Lannoto.Providers.Config.Helpers.Schema.License.ResetLicenseUsageAllowedAfter.Name], false );
			licenseDetails.SubscriptionStartDate = record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionStartDate.Name].Equals( DBNull.Value ) ? ( DateTime? )null: ( DateTime? )this.database.ParseDataRowMember<DateTime>( record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionStartDate.Name], false );
			// A missing count becomes 0 rather than null. SubscriptionLimit below follows the same
			// rule.
			licenseDetails.SubscriptionAssignedVms = record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionAssignedVms.Name].Equals( DBNull.Value ) ? 0 : this.database.ParseDataRowMember<int>( record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionAssignedVms.Name], false );
			licenseDetails.SubscriptionLimit = record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionLimit.Name].Equals( DBNull.Value ) ? 0 : this.database.ParseDataRowMember<int>( record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionLimit.Name], false );
			licenseDetails.ShowModal = !record[Lannoto.Providers.Config.Helpers.Schema.License.ShowModal.Name].Equals( DBNull.Value ) && Convert.ToBoolean( this.database.ParseDataRowMember<Int32>( record[Lannoto.Providers.Config.Helpers.Schema.License.ShowModal.Name], false ) );
			// A missing subscription type defaults to PerHost, and a missing SubscriptionStatus
			// below defaults to InActive.
			licenseDetails.SubscriptionType = record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionType.Name].Equals( DBNull.Value ) ? EndUserSubscriptionType.PerHost : ( EndUserSubscriptionType )System.Enum.Parse( typeof( EndUserSubscriptionType ), database.ParseDataRowMember<string>( record[ Schema.License.SubscriptionType.Name ], false ), true );
			licenseDetails.SubscriptionStatus = record[Lannoto.Providers.Config.Helpers.Schema.License.SubscriptionStatus.Name].Equals( DBNull.Value ) ? SubscriptionStatus.InActive : ( SubscriptionStatus )System.Enum.Parse( typeof( SubscriptionStatus ), database.ParseDataRowMember<string>( record[ Schema.License.SubscriptionStatus.Name ], false ), true );
			licenseDetails.CanAutoRenew = record[Lannoto.Providers.Config.Helpers.Schema.License.CanAutoRenew.Name].Equals( DBNull.Value ) ? false : Convert.ToBoolean( this.database.ParseDataRowMember<int>( record[Lannoto.Providers.Config.Helpers.Schema.License.CanAutoRenew.Name], false ) );
			licenseDetails.SmaRenewalLink = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.SmaRenewalLink.Name], false );

			// Ensure version numbers for Trial
			if( licenseDetails.Type == LicenseType.StandardTrial )
			{
				// If this is a 'license' used for trial licensing, use this host's version number so we can ensure the trial key is always valid.
				// We always update the license with this new version number before checking it for validity.
				licenseDetails.Version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
			}

			// If build is -1 or less, set to zero
			if( licenseDetails.Version.Build < 0 )
			{
				// Example: a stored "3.1" parses to Major 3, Minor 1, Build -1, Revision -1 and is
				// rebuilt here as 3.1.0.0. This runs after the trial override, so an
				// entry-assembly version with a negative build is clamped too.
				licenseDetails.Version = new Version( licenseDetails.Version.Major, licenseDetails.Version.Minor, 0, 0 );
			}
		}

		/// <summary>
		/// Reads out Trial end/start dates
		/// </summary>
		private void MapTrialDatesEncrypted( System.Data.IDataRecord record, LicenseDetails licenseDetails )
		{
			// Trial Dates
			var field1 = this.database.ParseDataRowMember<String>( record[Lannoto.Providers.Config.Helpers.Schema.License.CustomField1.Name], false );
			// CustomField1 holds the id of a protected-data entry whose value is "start" or
			// "start|end", written by Create or Update. The start goes to TrialStartDate, and the
			// end goes to HciTrialEndDate and overrides ExpiryDate. The repository is fetched on
			// every call, even when field1 is empty.
			var protectedDatasRepo = this.RepositoryProvider.GetRepository<IProtectedDatas>();
			if( !string.IsNullOrEmpty( field1 ) )
			{
				// The id is looked up in the protected-data repository. An empty value leaves all
				// trial fields, TrialStartDateEncrypted included, as they were.
				var protectedData = protectedDatasRepo.GetValue( field1 );
				if( !string.IsNullOrEmpty( protectedData.Value ) )
				{
					// Split always returns at least one element, so vals[0] exists. vals[1] exists
					// only when the value holds a '|' separator, which Create and Update add only
					// when the end date was protected.
					string[] vals = protectedData.Value.Split( '|' );
					if( vals.Length > 0 && !string.IsNullOrEmpty( vals[ 0 ] ) )
					{
						// The first format matches what Create and Update write, including the
						// zone designator from K. If it does not match, the dash-separated layout
						// is tried, and DateTime.ParseExact throws FormatException when neither
						// fits. Both formats treat a value without zone information as UTC.
						if( DateTime.TryParseExact( vals[ 0 ], "yyyy-MM-dd HH:mm:ss.fffK", new CultureInfo( "en-US" ), DateTimeStyles.AssumeUniversal, out DateTime trialStartDate ) == false )
						{
							trialStartDate = DateTime.ParseExact( vals[ 0 ], "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal );
						}
						licenseDetails.TrialStartDate = trialStartDate;
					}

					if( vals.Length > 1 && !string.IsNullOrEmpty( vals[ 1 ] ) )
					{
						// Parsed with the same two formats as the start date.
						if( DateTime.TryParseExact( vals[ 1 ], "yyyy-MM-dd HH:mm:ss.fffK", new CultureInfo( "en-US" ), DateTimeStyles.AssumeUniversal, out DateTime hciTrialEndDate ) == false )
						{
							hciTrialEndDate = DateTime.ParseExact( vals[ 1 ], "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal );
						}
						licenseDetails.HciTrialEndDate = hciTrialEndDate;
						// This overwrites the ExpiryDate that Map read from its column. Callers
						// must therefore run Map before this method, or the column value would
						// win.
						licenseDetails.ExpiryDate = hciTrialEndDate;
					}
					// Keeps the protected-data id, so a later Update rewrites the same entry
					// instead of pointing the row at a new one.
					licenseDetails.TrialStartDateEncrypted = field1;
				}
			}
		}

		#endregion

		#region " PUBLIC "

		/// <summary>
		/// Returns the first row whose LicenseId equals licenseKey and whose Deleted flag equals
		/// licenseIsMarkedAsDeleted, or null when none match. Passing true therefore finds only
		/// deleted rows, not deleted and live rows together.
		/// </summary>
		public LicenseDetails Get( string licenseKey, bool licenseIsMarkedAsDeleted = false )
		{
			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable( Schema.License.TableName );
			query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, licenseIsMarkedAsDeleted );
			// The id column is compared with the key because MapLicenseValues writes LicenseKey
			// into both LicenseId and LicenseKey.
			query.AddWhere( Schema.License.LicenseId.Name, Comparison.Equals, licenseKey );

			// Build the query
			var sql = query.BuildQuery( "Get" );
			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				using( var reader = cmd.ExecuteReader() )
				{
					// The loop returns on its first pass, so it acts as an if. Leaving the using
					// blocks through return still disposes the reader and the command.
					while( reader.Read() )
					{
						var licenseDetails = new LicenseDetails();
						// Map must run before MapTrialDatesEncrypted so that the protected end
						// date replaces the ExpiryDate read from the column.
						this.Map( reader, licenseDetails );
						this.MapTrialDatesEncrypted(reader, licenseDetails);
						return licenseDetails;
					}
				}
			}
			// Reached only when the reader yields no row.
			return null;
		}

		/// <summary>
		/// Finds the non-deleted license linked to a host by joining Host.LicenseKeyFk to
		/// License.LicenseKey and filtering on HostId. Returns the first match or null.
		/// </summary>
		public LicenseDetails GetByHostId( string hostId )
		{
			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable( Schema.License.TableName );
			query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, false );

			// This is an inner join, so a host without a license, or a hostId that matches no
			// host, yields no row and the method returns null.
			query.AddJoin( JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.LicenseKeyFk.Name, Comparison.Equals, Schema.License.TableName, Schema.License.LicenseKey.Name );
			query.AddWhere( Schema.Host.HostId.Name, Comparison.Equals, hostId );

			// Build the query
			var sql = query.BuildQuery( "GetByHostId" );
			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				using( var reader = cmd.ExecuteReader() )
				{
					while( reader.Read() )
					{
						var licenseDetails = new LicenseDetails();
						this.Map( reader, licenseDetails );
						this.MapTrialDatesEncrypted(reader, licenseDetails);
						return licenseDetails;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns every license, or only the non-deleted ones when includeDeleted is false. The
		/// list is empty, never null, when nothing matches.
		/// </summary>
		public IEnumerable<LicenseDetails> Get( bool includeDeleted = false )
		{
			var results = new List<LicenseDetails>();

			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable( Schema.License.TableName );

			// Without this filter the query has no WHERE clause and also returns deleted rows.
			if( includeDeleted == false )
			{
				query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, false );
			}
			// Build the query
			var sql = query.BuildQuery( "Get" );
			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				using( var reader = cmd.ExecuteReader() )
				{
					while( reader.Read() )
					{
						var licenseDetails = new LicenseDetails();
						this.Map( reader, licenseDetails );
						this.MapTrialDatesEncrypted(reader, licenseDetails);
						results.Add( licenseDetails );
					}
				}
			}
			return results;
		}
		/// <summary>
		/// Returns perpetual licenses whose Version text equals version, non-deleted ones only by
		/// default. Unlike the other reads it does not call MapTrialDatesEncrypted, so trial dates
		/// and TrialStartDateEncrypted are not filled and ExpiryDate keeps its column value.
		/// </summary>
		public List<LicenseDetails> GetPerpetualLicensesByVersion( string version, bool includeDeleted = false )
		{
			var results = new List<LicenseDetails>();

			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable( Schema.License.TableName );

			//version
			query.AddWhere( Schema.License.Version.Name, Comparison.Equals, version );
			//type perpetual, there is only one type with value 1, we select it here just directly as an integer 1
			query.AddWhere( Schema.License.Type.Name, Comparison.Equals, (Int32)LicenseType.Perpetual );

			if( includeDeleted == false )
			{
				query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, false );
			}
			// Build the query
			var sql = query.BuildQuery( "GetPerpetualLicensesByVersion" );
			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				using( var reader = cmd.ExecuteReader() )
				{
					while( reader.Read() )
					{
						var licenseDetails = new LicenseDetails();
						this.Map( reader, licenseDetails );
						results.Add( licenseDetails );
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Returns all licenses flagged as default. More than one row can come back, because this
		/// query does not limit the result.
		/// </summary>
		public IEnumerable<LicenseDetails> GetDefault( bool includeDeleted = false )
		{
			var results = new List<LicenseDetails>();

			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Select;
			query.SelectAllColumns();
			query.SelectFromTable( Schema.License.TableName );
			// DefaultLicense is written only when a caller passed overwriteIsDefaultFlag as true,
			// so this filter reflects the last such write.
			query.AddWhere( Schema.License.DefaultLicense.Name, Comparison.Equals, true );

			if( includeDeleted == false )
			{
				query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, false );
			}
			// Build the query
			var sql = query.BuildQuery( "GetDefault" );
			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				using( var reader = cmd.ExecuteReader() )
				{
					while( reader.Read() )
					{
						var licenseDetails = new LicenseDetails();
						this.Map( reader, licenseDetails );
						this.MapTrialDatesEncrypted(reader, licenseDetails);
						results.Add( licenseDetails );
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Chooses Create or Update by looking for a non-deleted row with the same key. Get does
		/// not find a deleted row with that key, so that case goes to Create. The three overwrite
		/// flags apply only on the Update path, because Create always writes those columns.
		/// </summary>
		public void Upsert( LicenseDetails licenseDetails,
							Boolean overwriteIsDefaultFlag,
							Boolean overwriteTechnicalContact,
							Boolean overwriteExpiringSubscriptionNotificationSent,
							Boolean protectTrialEndDate
			              )
		{
			// Checked before the lookup, so an empty key never reaches Get or Create. The tracer
			// records the reason before ArgumentNullException is thrown.
			if( String.IsNullOrEmpty( licenseDetails.LicenseKey ) )
			{
				this.Context.Tracer.Debug( "Cannot create a license without a key", this, "Upsert" );
				throw new ArgumentNullException( "licenseDetails.LicenseKey" );
			}

			var existingLicenseDetails = this.Get( licenseDetails.LicenseKey );
			if( existingLicenseDetails != null )
			{
				this.Update( licenseDetails, overwriteIsDefaultFlag, overwriteTechnicalContact, overwriteExpiringSubscriptionNotificationSent, protectTrialEndDate );
			}
			else
			{
				this.Create( licenseDetails, protectTrialEndDate );
			}
		}

		/// <summary>
		/// Inserts a new row and returns its LicenseKey. When TrialStartDate is set, the trial
		/// dates are first saved as a new protected-data entry, and its id goes into CustomField1
		/// through TrialStartDateEncrypted; this must happen before MapLicenseValues builds the
		/// insert. Throws an Exception carrying ALTERR_CONFIGREPOS_057 when no row was inserted.
		/// </summary>
		public String Create( LicenseDetails licenseDetails, Boolean protectTrialEndDate )
		{
			if( String.IsNullOrEmpty( licenseDetails.LicenseKey ) )
			{
				this.Context.Tracer.Debug( "Cannot create a license without a key", this, "Create" );
				throw new ArgumentNullException( "licenseDetails.LicenseKey" );
			}
			if( licenseDetails.TrialStartDate != null ) // encrypt dates
			{
				var protectedDatasRepo = this.RepositoryProvider.GetRepository<IProtectedDatas>();

				// A new GUID becomes the entry id. The value is the UTC start date, followed by
				// "|" and the UTC expiry date only when ExpiryDate is set and protectTrialEndDate
				// is true. MapTrialDatesEncrypted reads this layout back.
				var protectedData = new ProtectedData()
				{
					ID = Guid.NewGuid().ToString(),
					Value = licenseDetails.TrialStartDate.Value.ToUniversalTime().ToString( "yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture ) + ( licenseDetails.ExpiryDate != null & protectTrialEndDate ? "|" + licenseDetails.ExpiryDate.Value.ToUniversalTime().ToString( "yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture ) : "" )
				};

				protectedDatasRepo.Create( protectedData, false );
				licenseDetails.TrialStartDateEncrypted = protectedData.ID;
			}

			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Insert;
			query.SelectFromTable( Schema.License.TableName );
			// All three optional columns are written on insert, so a new row always takes
			// DefaultLicense, TechnicalContact and ExpiringSubscriptionNotificationSent from
			// licenseDetails.
			query.Inserts = this.MapLicenseValues( licenseDetails, true, true, true );

			var sql = query.BuildQuery( "Create" );

			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				// Success means at least one row was affected. A count of zero falls through to
				// the trace and exception below.
				if( cmd.ExecuteNonQuery() > 0 )
				{
					this.Context.Tracer.Debug( String.Format( "License ID {0} has been created", licenseDetails.LicenseKey ), this, "Create" );

					return licenseDetails.LicenseKey;
				}
			}

			this.Context.Tracer.Debug( String.Format( "License ID {0} could not be created - Command Failed", licenseDetails.LicenseKey ), this, "Create" );

			throw new Exception( "ALTERR_CONFIGREPOS_057" );
		}

		/// <summary>
		/// Updates the non-deleted row whose LicenseId equals LicenseKey. When TrialStartDate is
		/// set, the protected-data entry named by TrialStartDateEncrypted is rewritten first, so
		/// licenseDetails should carry the id that Get loaded. The overwrite flags decide whether
		/// DefaultLicense, TechnicalContact and ExpiringSubscriptionNotificationSent are written or
		/// left as stored.
		/// </summary>
		public void Update( LicenseDetails licenseDetails,
							Boolean overwriteIsDefaultFlag,
							Boolean overwriteTechnicalContact,
							Boolean overwriteExpiringSubscriptionNotificationSent,
							Boolean protectTrialEndDate
		                  )
		{
			if( String.IsNullOrEmpty( licenseDetails.LicenseKey ) )
			{
				this.Context.Tracer.Debug( "Cannot update a license without a key", this, "Update" );
				throw new ArgumentNullException( "licenseDetails.LicenseKey" );
			}
			if( licenseDetails.TrialStartDate != null ) // save encrypted dates
			{
				var protectedDatasRepo = this.RepositoryProvider.GetRepository<IProtectedDatas>();

				// Uses the same value layout as Create but keeps the existing id, so the row's
				// CustomField1 still points at the same entry.
				var protectedData = new ProtectedData()
				{
					ID = licenseDetails.TrialStartDateEncrypted,
					Value = licenseDetails.TrialStartDate.Value.ToUniversalTime().ToString( "yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture ) + ( licenseDetails.ExpiryDate != null & protectTrialEndDate ? "|" + licenseDetails.ExpiryDate.Value.ToUniversalTime().ToString( "yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture ) : "" )
				};

				protectedDatasRepo.Update( protectedData );
				licenseDetails.TrialStartDateEncrypted = protectedData.ID;
			}

			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Update;
			query.SelectFromTable( Schema.License.TableName );
			query.AddWhere( Schema.License.LicenseId.Name, Comparison.Equals, licenseDetails.LicenseKey );
			// Deleted rows are excluded, so updating a license that is marked deleted changes no
			// row.
			query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, false );
			query.Updates = this.MapLicenseValues( licenseDetails, overwriteIsDefaultFlag, overwriteTechnicalContact, overwriteExpiringSubscriptionNotificationSent );

			var success = false;
			var sql = query.BuildQuery( "Update" );
			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				Int32 result;
				// The affected-row count is turned into text and parsed back. An int always
				// parses, so success is true whenever ExecuteNonQuery returns, including when no
				// row matched.
				success = int.TryParse( cmd.ExecuteNonQuery().ToString( CultureInfo.InvariantCulture ), out result );
			}
			if( success == false )
			{
				this.Context.Tracer.Debug( String.Format( "License ID {0} could not be updated - Command Failed", licenseDetails.LicenseKey ), this, "Update" );

				throw new Exception( "ALTERR_CONFIGREPOS_058" );
			}
		}

		/// <summary>
		/// Writes only the three SMA columns of the non-deleted license with this id;
		/// MapLicenseValues leaves these columns out, so Create and Update never change them. The
		/// affected-row count is ignored, so an unknown id changes nothing and raises no error.
		/// </summary>
		public void UpdateSma( String licenseId, Boolean smaActive, DateTime? smaExpiryDate, String smaRenewalLink )
		{
			// Converting to Utc before saving into the database to ensure its kind is of valid type and would be able to save into db.
			if( smaExpiryDate.HasValue && smaExpiryDate.Value.Kind == DateTimeKind.Unspecified )
			{
				// SpecifyKind only relabels the value as UTC without shifting its clock time.
				// Local and Utc values pass through unchanged.
				smaExpiryDate = DateTime.SpecifyKind( smaExpiryDate.Value, DateTimeKind.Utc );
			}

			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Update;
			query.SelectFromTable( Schema.License.TableName );
			query.AddWhere( Schema.License.LicenseId.Name, Comparison.Equals, licenseId );
			query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, false );
			query.Updates = new Dictionary<String, object>()
			{
				{ Schema.License.SmaActive.Name, smaActive},
				{ Schema.License.SmaExpiryDate.Name,smaExpiryDate},
				{ Schema.License.SmaRenewalLink.Name, smaRenewalLink}
			};

			var sql = query.BuildQuery( "UpdateSma" );
			using( var cmd = this.Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Loads the license with the same deleted flag first, then deletes by the key from that
		/// row. Success is derived from the parsed affected-row count, the same way as in Update.
		/// </summary>
		public void Delete( string licenseKey, bool licenseIsMarkedAsDeleted = false )
		{
			var license = this.Get( licenseKey, licenseIsMarkedAsDeleted );

			var query = this.database.GetQueryBuilder();
			query.QueryType = QueryType.Delete;
			query.SelectFromTable( Schema.License.TableName );
			query.AddWhere( Schema.License.LicenseId.Name, Comparison.Equals, license.LicenseKey );
			// Matching the deleted flag as well means a call with false removes only a live row,
			// and a call with true only a row marked deleted.
			query.AddWhere( Schema.License.Deleted.Name, Comparison.Equals, licenseIsMarkedAsDeleted );

			var success = false;
			var sql = query.BuildQuery( "Delete" );
			using( var cmd = Context.CreateCommand() )
			{
				cmd.CommandText = sql;
				Int32 result;
				success = int.TryParse( cmd.ExecuteNonQuery().ToString( CultureInfo.InvariantCulture ), out result );
			}
			if( success )
			{
				this.Context.Tracer.Debug( String.Format( "License ID: {0} deleted", license.LicenseKey ), this, "Delete" );
			}
			else
			{
				this.Context.Tracer.Debug( "License could not be deleted", this, "Delete" );

				throw new Exception( "ALTERR_CONFIGREPOS_059" );
			}
		}

		/// <summary>
		/// Removes licenses that no host or virtual machine references and that either have Edition
		/// 0 or Spla2 set, whatever their Deleted flag, then traces how many rows were removed.
		/// </summary>
		public void CleanUpLicense()
		{
			using( var cmd = this.Context.CreateCommand() )
			{
				// Each LEFT JOIN keeps licenses that have no match, and the IS NULL tests keep
				// only those. usedKeys therefore lists the ids that no Host and no VirtualMachine
				// row points at, and the DELETE removes exactly those ids.
				cmd.CommandText = @"WITH usedKeys AS (SELECT l.LicenseId FROM License l LEFT JOIN Host h ON (l.LicenseId = h.LicenseKeyFk) LEFT JOIN VirtualMachine vm ON (l.LicenseId = vm.LicenseKeyFk) WHERE (l.Edition = @E OR l.Spla2 = @S) AND h.LicenseKeyFk IS NULL AND vm.LicenseKeyFk IS NULL ) DELETE FROM License WHERE LicenseId IN (SELECT * FROM usedKeys)";
				// Values are bound as parameters rather than written into the SQL. @S set to 1
				// matches a Spla2 flag stored as true.
				cmd.Parameters.Add( new SQLiteParameter( "@E", System.Data.DbType.Int64 ) { Value = 0 } );
				cmd.Parameters.Add( new SQLiteParameter( "@S", System.Data.DbType.Int64 ) { Value = 1 } );
				// ExecuteNonQuery returns the number of License rows deleted, which goes into the
				// trace.
				int removedNbOfLicenses = cmd.ExecuteNonQuery();

				Tracer.Info( $"Cleanup Deleted {removedNbOfLicenses} from License Table", this, "CleanUpLicense" );
			}
		}

		/// <summary>
		/// Deletes the ids one by one through the single-key Delete. The first failure throws and
		/// stops the loop, and this method opens no transaction of its own around the calls.
		/// </summary>
		public void Delete( IEnumerable<String> ids, Boolean licensesAreMarkedAsDeleted )
		{
			foreach( var id in ids )
			{
				Delete( id, licensesAreMarkedAsDeleted );
			}
		}

		/// <summary>
		/// Builds the column-to-value map that Create uses as Inserts and Update uses as Updates.
		/// LicenseKey fills both LicenseId and LicenseKey, enums are stored as their integer values
		/// and Version as its string. The trial dates are stored only through the protected-data id
		/// in CustomField1.
		/// </summary>
		private Dictionary<String, object> MapLicenseValues( LicenseDetails licenseDetails, Boolean overwriteIsDefaultFlag, Boolean overwriteTechnicalContact, Boolean overwriteExpiringSubscriptionNotificationSent )
		{
			Dictionary<String, object> updates = new Dictionary<String, object>()
			{
				{ Schema.License.LicenseId.Name, licenseDetails.LicenseKey},
				{ Schema.License.Edition.Name, (int)licenseDetails.Edition },
				{ Schema.License.Type.Name, (int)licenseDetails.Type },
				{ Schema.License.CustomField1.Name, licenseDetails.TrialStartDateEncrypted},
				{ Schema.License.LicenseKey.Name, licenseDetails.LicenseKey },
				{ Schema.License.SignedLicenseKey.Name, licenseDetails.SignedLicenseKey },
				{ Schema.License.SponserText.Name, licenseDetails.SponserText },
				{ Schema.License.SponserUrl.Name, licenseDetails.SponserUrl },
				{ Schema.License.SponsorLogo.Name, licenseDetails.SponsorLogo },
				{ Schema.License.ValidTill.Name, licenseDetails.ValidTill },
				{ Schema.License.ExpiryDate.Name, licenseDetails.ExpiryDate },
				{ Schema.License.ResolvedSponsorLogoPath.Name, licenseDetails.ResolvedSponsorLogoPath },
				{ Schema.License.ActivationsAllowed.Name, licenseDetails.ActivationsAllowed },
				{ Schema.License.AllowedHyperVGuests.Name, licenseDetails.AllowedGuests },
				{ Schema.License.AllowedBackInTimeRestore.Name, licenseDetails.AllowedBackInTimeRestore },
				{ Schema.License.AllowRestoreAs.Name, licenseDetails.AllowRestoreAs },
				{ Schema.License.AllowRestoreImport.Name, licenseDetails.AllowRestoreImport },
				{ Schema.License.AllowFileLevelRestore.Name, licenseDetails.AllowFileLevelRestore },
				{ Schema.License.AllowClusterSupport.Name, licenseDetails.AllowClusterSupport },
				{ Schema.License.AllowEncryption.Name, licenseDetails.AllowEncryption },
				{ Schema.License.AllowExchangeRestore.Name, licenseDetails.AllowExchangeRestore },
				{ Schema.License.AllowOffsiteCopies.Name, licenseDetails.AllowOffsiteCopies },
				{ Schema.License.AllowCentralManagementConsole.Name, licenseDetails.AllowCentralManagementConsole },
				{ Schema.License.AllowDeduplication.Name, licenseDetails.AllowDeduplication },
				{ Schema.License.AllowInstantBoot.Name, licenseDetails.AllowInstantBoot },
				{ Schema.License.AllowCloudManagementConsole.Name, licenseDetails.AllowCloudManagementConsole },
				{ Schema.License.AllowCloudBackup.Name, licenseDetails.AllowCloudBackup },
				{ Schema.License.Version.Name, licenseDetails.Version.ToString() },
				{ Schema.License.Deactivated.Name, licenseDetails.Deactivated },
				{ Schema.License.DeactivationDate.Name, licenseDetails.DeactivationDate },
				{ Schema.License.Spla.Name, licenseDetails.Spla },
				{ Schema.License.Spla2.Name, licenseDetails.Spla2 },
				{ Schema.License.OfflineMode.Name, licenseDetails.OfflineMode },
				{ Schema.License.AllowCdp.Name, licenseDetails.AllowCdp },
				{ Schema.License.AllowGfs.Name, licenseDetails.AllowGfs },
				{ Schema.License.SubscriptionLimit.Name, licenseDetails.SubscriptionLimit },
				{ Schema.License.SubscriptionAssignedVms.Name, licenseDetails.SubscriptionAssignedVms },
				{ Schema.License.SubscriptionStartDate.Name, licenseDetails.SubscriptionStartDate },
				{ Schema.License.AutoRenewOn.Name, licenseDetails.AutoRenewOn },
				{ Schema.License.ShowModal.Name, licenseDetails.ShowModal },
				{ Schema.License.Deleted.Name, licenseDetails.Deleted },
				{ Schema.License.RefreshKeyExpiryDate.Name, licenseDetails.RefreshKeyExpiryDate },
				{ Schema.License.ResetLicenseUsageAllowedAfter.Name, licenseDetails.ResetLicenseUsageAllowedAfter},
				{ Schema.License.SubscriptionType.Name, (int)licenseDetails.SubscriptionType },
				{ Schema.License.SubscriptionStatus.Name, (int)licenseDetails.SubscriptionStatus },
				{ Schema.License.CanAutoRenew.Name, licenseDetails.CanAutoRenew }
			};

			// Each flag adds its column only when true, so an update with the flag false leaves
			// the stored DefaultLicense, TechnicalContact or ExpiringSubscriptionNotificationSent
			// as it was.
			if( overwriteIsDefaultFlag )
			{
				updates.Add( Schema.License.DefaultLicense.Name, licenseDetails.DefaultLicense );
			}

			if( overwriteTechnicalContact )
			{
				updates.Add( Schema.License.TechnicalContact.Name, licenseDetails.TechnicalContact );
			}

			if( overwriteExpiringSubscriptionNotificationSent )
			{
				updates.Add( Schema.License.ExpiringSubscriptionNotificationSent.Name, licenseDetails.ExpiringSubscriptionNotificationSent );
			}

			return updates;
		}

		#endregion

	}
}
