/*
 * Loads, creates, updates and deletes allowed-user rows together with the credential each one
 * points to. Every read method left-joins the credential table on the user's credential foreign
 * key. It then reads the credential type from each row and seeds a blank credential of that type
 * so that Map can rebuild it from the joined columns. Writes go through the credentials repository
 * from the repository provider before the allowed-user row is touched. Insert and update build
 * their column values from one shared dictionary mapper.
 */
#region usings

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

#endregion usings

namespace Lannoto.Providers.Config.Repositories
{
   /// <summary>
   /// Repository of AllowedUser entities; query text comes from the database's query builder and is
   /// run through commands created by the context.
   /// </summary>
   public class AllowedUsers : Repository<AllowedUser>, IAllowedUsers
   {
      /// <summary>
      /// Supplies query builders and the ParseDataRowMember conversions used when reading records.
      /// </summary>
      private readonly IDatabase database;

      /// <summary>
      /// Only the database is null-checked here; the context and repository provider are passed on
      /// to the base class unchanged.
      /// </summary>
      public AllowedUsers(IConfigContext context, IDatabase database, IRepositoryProvider repositoryProvider) :
	         base(context, repositoryProvider)
      {
         if (database == null)
         {
            throw new ArgumentNullException(nameof(database));
         }

         this.database = database;
      }


      /// <summary>
      /// Expects entity.Credentials to already hold an empty credential of the row's type: that
      /// placeholder only picks the branch and is then replaced by a new object built from the
      /// joined credential columns.
      /// </summary>
      protected override void Map(IDataRecord record, AllowedUser entity)
      {
         entity.ID = database.ParseDataRowMember<string>(record[Schema.AllowedUser.AllowedUserId.Name]);
         entity.InterfaceSettingId = database.ParseDataRowMember<string>(record[Schema.AllowedUser.InterfaceSettingFk.Name]);
         // The column is read as an int and converted, so 0 maps to false and any other value, for
         // example 1 or -1, maps to true.
         entity.IsLannotoAuthentication = Convert.ToBoolean(database.ParseDataRowMember<int>(record[Schema.AllowedUser.LannotoAuthentication.Name]));

         // With no placeholder the user's own columns are still filled, but no credential is
         // built.
         if (entity.Credentials == null)
         {
            return;
         }

         // A credential type other than Local or Network leaves the placeholder in place.
         switch (entity.Credentials.CredentialType)
         {
            case CredentialTypes.Local:
               // Local credentials get no domain; the last three arguments are fixed values, not
               // read from the record.
               entity.Credentials = new UserAccountCredential(
                  database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                  database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                  database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]),
                  HashType.None,
                  0, true
               );
               break;

            case CredentialTypes.Network:
               entity.Credentials = new NetworkCredential(
                  database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                  database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                  database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]),
                  database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name])
               );
               break;
         }
      }

      /// <summary>
      /// Every matching row overwrites the same instance, so the last row read wins. When no row
      /// matches, a blank AllowedUser with no credentials is returned instead of null.
      /// </summary>
      public AllowedUser Get(string id)
      {
         var allowedUser = new AllowedUser();

         var queryBuilder = this.database.GetQueryBuilder();
         queryBuilder.QueryType = QueryType.Select;
         queryBuilder.SelectAllColumns();
         queryBuilder.SelectFromTable(Schema.AllowedUser.TableName);
         queryBuilder.AddJoin(JoinType.Left, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.AllowedUser.TableName, Schema.AllowedUser.CredentialFk.Name);
         queryBuilder.AddWhere(Schema.AllowedUser.AllowedUserId.Name, Comparison.Equals, id);
         var query = queryBuilder.BuildQuery();

         using (var command = this.Context.CreateCommand())
         {
            command.CommandText = query;
            using (var record = command.ExecuteReader())
            {
               while (record.Read())
               {
                  // The type text is parsed ignoring case, so "local" and "LOCAL" both give Local.
                  // Text that names no member makes Enum.Parse throw before the switch. A numeric
                  // string such as "7" parses without error and then reaches the default branch if
                  // it is not Local or Network.
                  var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name]), true);

                  switch (credentialType)
                  {
                     case CredentialTypes.Local:
                        // The placeholder tells Map which credential class to construct from this
                        // row.
                        allowedUser.Credentials = new UserAccountCredential();
                        Map(record, allowedUser);
                        break;

                     case CredentialTypes.Network:
                        allowedUser.Credentials = new NetworkCredential();
                        Map(record, allowedUser);
                        break;

                     default:
                        throw new Exception("ALTERR_CONFIGREPOS_001");
                  }
               }
            }
         }

         return allowedUser;
      }

      /// <summary>
      /// Returns one AllowedUser per joined row whose interface-setting key equals id; an unknown
      /// id gives an empty list.
      /// </summary>
      public IEnumerable<AllowedUser> GetByInterfaceSetting(string id)
      {
         var allowedUsers = new List<AllowedUser>();

         var queryBuilder = this.database.GetQueryBuilder();
         queryBuilder.QueryType = QueryType.Select;
         queryBuilder.SelectAllColumns();
         queryBuilder.SelectFromTable(Schema.AllowedUser.TableName);
         queryBuilder.AddJoin(JoinType.Left, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.AllowedUser.TableName, Schema.AllowedUser.CredentialFk.Name);
         queryBuilder.AddWhere(Schema.AllowedUser.InterfaceSettingFk.Name, Comparison.Equals, id);
         var query = queryBuilder.BuildQuery();

         using (var command = this.Context.CreateCommand())
         {
            command.CommandText = query;
            using (var record = command.ExecuteReader())
            {
               while (record.Read())
               {
                  // Same type parsing as in Get, so an unexpected type stops the whole read with
                  // an exception instead of skipping the row.
                  var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name]), true);
                  switch (credentialType)
                  {
                     case CredentialTypes.Local:
                        var user1 = new AllowedUser
                                       {
                                          Credentials = new UserAccountCredential()
                                       };
                        Map(record, user1);
                        allowedUsers.Add(user1);
                        break;

                     case CredentialTypes.Network:
                        var user2 = new AllowedUser
                                       {
                                          Credentials = new NetworkCredential()
                                       };
                        Map(record, user2);
                        allowedUsers.Add(user2);
                        break;

                     default:
                        throw new Exception("ALTERR_CONFIGREPOS_002");
                  }
               }
            }
         }

         return allowedUsers;
      }

      /// <summary>
      /// Lists the allowed users whose credential foreign key equals id; IsCredentialShared relies
      /// on it to find other users of a credential.
      /// </summary>
      public IEnumerable<AllowedUser> GetByCredentials(string id)
      {
         var allowedUsers = new List<AllowedUser>();

         var queryBuilder = this.database.GetQueryBuilder();
         queryBuilder.QueryType = QueryType.Select;
         queryBuilder.SelectAllColumns();
         queryBuilder.SelectFromTable(Schema.AllowedUser.TableName);
         queryBuilder.AddJoin(JoinType.Left, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.AllowedUser.TableName, Schema.AllowedUser.CredentialFk.Name);
         queryBuilder.AddWhere(Schema.AllowedUser.CredentialFk.Name, Comparison.Equals, id);
         var query = queryBuilder.BuildQuery();

         using (var command = this.Context.CreateCommand())
         {
            command.CommandText = query;
            using (var record = command.ExecuteReader())
            {
               while (record.Read())
               {
                  // Unlike the other readers, the raw value is turned into text with ToString, so
                  // a DBNull type column becomes an empty string and Enum.Parse throws an
                  // ArgumentException.
                  var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), record[Schema.Credential.Type.Name].ToString(), true);
                  switch (credentialType)
                  {
                     case CredentialTypes.Local:
                        var user1 = new AllowedUser
                   		                {
                   		                   Credentials = new UserAccountCredential()
                   		                };
                        Map(record, user1);
                        allowedUsers.Add(user1);
                        break;

                     case CredentialTypes.Network:
                        var user2 = new AllowedUser
                   		                {
                   		                   Credentials = new NetworkCredential()
                   		                };
                        Map(record, user2);
                        allowedUsers.Add(user2);
                        break;

                     default:
                        throw new Exception("ALTERR_CONFIGREPOS_003");
                  }
               }
            }
         }

         return allowedUsers;
      }

      /// <summary>
      /// Reads every allowed user with no filter; rows are mapped the same way as in
      /// GetByInterfaceSetting.
      /// </summary>
      public IEnumerable<AllowedUser> Get()
      {
         var allowedUsers = new List<AllowedUser>();

         var queryBuilder = this.database.GetQueryBuilder();
         queryBuilder.QueryType = QueryType.Select;
         queryBuilder.SelectAllColumns();
         queryBuilder.SelectFromTable(Schema.AllowedUser.TableName);
         queryBuilder.AddJoin(JoinType.Left, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.AllowedUser.TableName, Schema.AllowedUser.CredentialFk.Name);
         var query = queryBuilder.BuildQuery();

         using (var command = this.Context.CreateCommand())
         {
            command.CommandText = query;
            using (var record = command.ExecuteReader())
            {
               while (record.Read())
               {
                  var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name]), true);
                  switch (credentialType)
                  {
                     case CredentialTypes.Local:
                        var user1 = new AllowedUser
                   		                {
                   		                   Credentials = new UserAccountCredential()
                   		                };
                        Map(record, user1);
                        allowedUsers.Add(user1);
                        break;

                     case CredentialTypes.Network:
                        var user2 = new AllowedUser
                   		                {
                   		                   Credentials = new NetworkCredential()
                   		                };
                        Map(record, user2);
                        allowedUsers.Add(user2);
                        break;

                     default:
                        throw new Exception("ALTERR_CONFIGREPOS_004");
                  }
               }
            }
         }

         return allowedUsers;
      }

      /// <summary>
      /// Returns the affected-row count of the insert. Credentials must be non-null, or the switch
      /// throws before anything is written.
      /// </summary>
      public int Create(AllowedUser allowedUser)
      {
         // The credential is stored first so the allowed-user row inserted below can refer to it
         // by Credentials.ID.
         var credential = this.RepositoryProvider.GetRepository<ICredentials>();
         switch (allowedUser.Credentials.CredentialType)
         {
            case CredentialTypes.Local:
               // If the type says Local but the object is not a UserAccountCredential, the cast
               // yields null. No credential is created, yet the row is still inserted with
               // Credentials.ID.
               var userAccountCredential = allowedUser.Credentials as UserAccountCredential;
               if (userAccountCredential != null)
               {
                  credential.Create(userAccountCredential);
               }

               break;

            case CredentialTypes.Network:
               var networkCredential = allowedUser.Credentials as NetworkCredential;
               if (networkCredential != null)
               {
                  credential.Create(networkCredential);
               }

               break;
         }

         // A caller-supplied ID is kept; only a null or empty one is replaced with a new GUID
         // string.
         if (string.IsNullOrEmpty(allowedUser.ID))
         {
            allowedUser.ID = Guid.NewGuid().ToString();
         }

         var queryBuilder = this.database.GetQueryBuilder();
         queryBuilder.QueryType = QueryType.Insert;
         queryBuilder.SelectFromTable(Schema.AllowedUser.TableName);
         queryBuilder.Inserts = MapAllowedUserValues(allowedUser);

         var query = queryBuilder.BuildQuery();

         int result;
         bool success;
         using (var command = this.Context.CreateCommand())
         {
            command.CommandText = query;
            // The count from ExecuteNonQuery is converted to text and back to an int before it is
            // returned.
            success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
         }

         if (success)
         {
            return result;
         }

         throw new Exception("ALTERR_CONFIGREPOS_005");
      }

      /// <summary>
      /// Creates the users one at a time and returns true whenever no exception is raised. A
      /// failing item stops the loop, and this method does not undo the items before it.
      /// </summary>
      public bool Create(IEnumerable<AllowedUser> allowedUsers)
      {
         foreach (var allowedUser in allowedUsers)
         {
            this.Create(allowedUser);
         }

         return true;
      }

      /// <summary>
      /// Updates the credential through the credentials repository, then rewrites the allowed-user
      /// row whose ID matches. It returns the affected-row count, which is 0 when no row has that
      /// ID.
      /// </summary>
      public int Update(AllowedUser allowedUser)
      {
         var credential = this.RepositoryProvider.GetRepository<ICredentials>();
         switch (allowedUser.Credentials.CredentialType)
         {
            case CredentialTypes.Local:
               var userAccountCredential = allowedUser.Credentials as UserAccountCredential;
               if (userAccountCredential != null)
               {
                  // As in Create, a credential whose runtime class does not match its
                  // CredentialType is skipped here, while the row below is still updated.
                  credential.Update(userAccountCredential);
               }
   			         
               break;
   		      
            case CredentialTypes.Network:
               var networkCredential = allowedUser.Credentials as NetworkCredential;
               if (networkCredential != null)
               {
                  credential.Update(networkCredential);
               }
               
               break;
         }
   		
   		
         var queryBuilder = this.database.GetQueryBuilder();
         queryBuilder.QueryType = QueryType.Update;
         queryBuilder.SelectFromTable(Schema.AllowedUser.TableName);
         // The same value mapper as for insert is used, so all four columns are written, including
         // the ID that the where clause also matches on.
         queryBuilder.Updates = MapAllowedUserValues(allowedUser);
         queryBuilder.AddWhere(Schema.AllowedUser.AllowedUserId.Name, Comparison.Equals, allowedUser.ID);

         var query = queryBuilder.BuildQuery();

         int result;
         bool success;
         using (var command = this.Context.CreateCommand())
         {
            command.CommandText = query;
            success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
         }

         if (success)
         {
            return result;
         }

         throw new Exception("ALTERR_CONFIGREPOS_006");
      }

      /// <summary>
      /// Returns true after every item is updated; the per-item row counts are discarded, and an
      /// exception stops the loop partway.
      /// </summary>
      public bool Update(IEnumerable<AllowedUser> allowedUsers)
      {
         foreach (var allowedUser in allowedUsers)
         {
            this.Update(allowedUser);
         }

         return true;
      }

      /// <summary>
      /// A credential no other allowed user shares is deleted before the allowed-user row that refers to it, so a failure
      /// between the two steps leaves the row pointing at a credential that has been removed.
      /// </summary>
      public void Delete(AllowedUser allowedUser)
      {
         // The sharing check runs before anything is deleted, so the user being removed still
         // appears in its results and has to be excluded by ID.
         var credential = this.RepositoryProvider.GetRepository<ICredentials>();
         switch (allowedUser.Credentials.CredentialType)
         {
            case CredentialTypes.Local:
               var userAccountCredential = allowedUser.Credentials as UserAccountCredential;
               // The null check comes first, so the sharing query runs only for a credential of
               // the matching class.
               if (userAccountCredential != null && !IsCredentialShared(userAccountCredential.ID, allowedUser.ID))
               {
                  credential.Delete(userAccountCredential.ID);
               }
			         
               break;
		      
            case CredentialTypes.Network:
               var networkCredential = allowedUser.Credentials as NetworkCredential;
               if (networkCredential != null && !IsCredentialShared(networkCredential.ID, allowedUser.ID))
               {
                  credential.Delete(networkCredential.ID);
               }
               
               break;
         }
		
		
         // The row is removed by ID whether or not its credential was deleted; the affected-row
         // count is not checked, so a missing row causes no error.
         var queryBuilder = this.database.GetQueryBuilder();
         queryBuilder.QueryType = QueryType.Delete;
         queryBuilder.SelectFromTable(Schema.AllowedUser.TableName);
         queryBuilder.AddWhere(Schema.AllowedUser.AllowedUserId.Name, Comparison.Equals, allowedUser.ID);

         var query = queryBuilder.BuildQuery();

         using (var command = this.Context.CreateCommand())
         {
            command.CommandText = query;
            command.ExecuteNonQuery();
         }
      }

      /// <summary>
      /// Deletes the users in order and returns true. If one throws, the users before it remain
      /// deleted and the rest are not processed.
      /// </summary>
      public bool Delete(IEnumerable<AllowedUser> allowedUsers)
      {
         foreach (var allowedUser in allowedUsers)
         {
            this.Delete(allowedUser);
         }

         return true;
      }


      /// <summary>
      /// True when an allowed user other than the given one refers to the credential.
      /// </summary>
      private bool IsCredentialShared(string credentialId, string allowedUserId)
      {
         // Example: credential C is used by users A and B. Deleting A finds B here and returns
         // true, so C is kept; deleting B later finds only B itself and returns false. IDs are
         // compared with string inequality, so the match is case-sensitive.
         foreach (var user in GetByCredentials(credentialId))
         {
            if (user.ID != allowedUserId)
            {
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Maps entity properties to column names for both insert and update; Credentials must be
      /// non-null because its ID fills the credential foreign key.
      /// </summary>
      private static Dictionary<string, object> MapAllowedUserValues(AllowedUser allowedUser)
      {
         // IsLannotoAuthentication goes in as a bool, while Map reads the same column back as an
         // int.
         return new Dictionary<string, object>
                   {
                      {Schema.AllowedUser.AllowedUserId.Name, allowedUser.ID},
                      {Schema.AllowedUser.InterfaceSettingFk.Name, allowedUser.InterfaceSettingId},
                      {Schema.AllowedUser.CredentialFk.Name, allowedUser.Credentials.ID},
                      {Schema.AllowedUser.LannotoAuthentication.Name, Convert.ToBoolean(allowedUser.IsLannotoAuthentication)}
                   };
      }
   }
}
