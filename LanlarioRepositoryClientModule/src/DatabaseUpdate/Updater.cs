/*
 * Seeds required client data: one SystemData with Key 1, plus one CountryLocal per name in
 * CountryArrays.Names when none exist yet. XAF runs this after a schema update, and
 * MainWindowController calls UpdateData directly on activation.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Updating;
using DevExpress.Xpo;
using Lanlario.Repository.Client.Module.BusinessObjects;
using DevExpress.Data.Filtering;
using Lanlario.Repository.Client.Module.Controllers;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.Tracing;

namespace Lanlario.Repository.Client.Module.DatabaseUpdate {
	public class Updater : ModuleUpdater {
		public Updater(IObjectSpace objectSpace, Version currentDBVersion) :
			base(objectSpace, currentDBVersion) {
		}
		public override void UpdateDatabaseAfterUpdateSchema() {
			base.UpdateDatabaseAfterUpdateSchema();
			UpdateData(ObjectSpace);
			ObjectSpace.CommitChanges(); //This line persists created object(s).
		}

		public static void UpdateData(IObjectSpace ObjectSpace)
		{
			// Each step checks before it creates, so repeated calls add no duplicates; countries
			// are seeded only into an empty table, so a partial list is never topped up.
			if (ObjectSpace.FindObject<SystemData>(CriteriaOperator.Parse("Key=?", 1)) == null)
			{
				SystemData systemData = ObjectSpace.CreateObject<SystemData>();
				systemData.Key = 1;
			}
			int countryCount = ObjectSpace.GetObjectsCount(typeof(CountryLocal), null);
			Tracer.LogText("CountryCount", countryCount);
			if (countryCount == 0)
			{
				Tracer.LogText("Creating Countries");
				foreach (string name in CountryArrays.Names)
				{
					CountryLocal Country = ObjectSpace.CreateObject<CountryLocal>();
					Country.Name = name;
				}
			}
			ObjectSpace.CommitChanges();
		}

		public override void UpdateDatabaseBeforeUpdateSchema() {
			base.UpdateDatabaseBeforeUpdateSchema();
		}
	}
}
