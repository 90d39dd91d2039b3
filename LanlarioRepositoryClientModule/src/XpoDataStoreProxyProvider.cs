/*
 * Routes XPO's calls between two data stores by table name. Initialize looks up the table of each
 * listed class and opens the remote REST store and the local one. After that, each schema update,
 * select or modification goes to the remote store when its table is one of those names, and to the
 * local store otherwise. Initialize must run first, since StoreOf reads remoteTables.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace Lanlario.Repository.Client.Module
{
    /// <summary>
    /// One data store for the module's object spaces: the tables of the remote repository's classes
    /// go to the repository server, every other table to the local store.
    /// </summary>
    public class XpoDataStoreProxyProvider : IXpoDataStoreProvider, IDataStore
    {
        private static readonly Type[] remoteClasses = { typeof(Release), typeof(MultiPartFile), typeof(SimpleFile), typeof(FilePart), typeof(Country), typeof(ActivatedUsers), typeof(ActivationParameters) };
        private HashSet<string> remoteTables;
        private IDataStore remote;
        private IDataStore local;

        public bool IsInitialized { get; private set; }

        public void Initialize(XPDictionary dictionary, string remoteConnectionString, string localConnectionString)
        {
            remoteTables = remoteClasses.Select(t => dictionary.GetClassInfo(t).TableName).ToHashSet();
            remote = new RestApiDataStore(remoteConnectionString);
            local = XpoDefault.GetConnectionProvider(localConnectionString);
            IsInitialized = true;
        }

        private IDataStore StoreOf(string table)
        {
            return remoteTables.Contains(table) ? remote : local;
        }

        public IDataStore CreateWorkingStore()
        {
            return this;
        }

        public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables)
        {
            // Tables are grouped per store, so each store gets one UpdateSchema call. If either
            // store reports FirstTableNotExists, that is the combined answer.
            var results = tables.GroupBy(t => StoreOf(t.Name)).Select(g => g.Key.UpdateSchema(dontCreateIfFirstTableNotExist, g.ToArray())).ToList();
            return results.Contains(UpdateSchemaResult.FirstTableNotExists) ? UpdateSchemaResult.FirstTableNotExists : UpdateSchemaResult.SchemaExists;
        }

        public SelectedData SelectData(params SelectStatement[] selects)
        {
            // Each select is sent on its own and only its first result set is kept, so the answer
            // has one set per select, in the same order.
            return new SelectedData { ResultSet = selects.Select(s => StoreOf(s.Table).SelectData(s).ResultSet[0]).ToArray() };
        }

        public ModificationResult ModifyData(params ModificationStatement[] dmlStatements)
        {
            return new ModificationResult { Identities = dmlStatements.SelectMany(s => StoreOf(s.Table).ModifyData(s).Identities).ToArray() };
        }
    }
}
