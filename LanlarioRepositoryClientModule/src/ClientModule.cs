/*
 * Configures an XAF module whose persistent classes run through one shared
 * XpoDataStoreProxyProvider, which is given both the RemoteRepositoryInfo and the
 * LocalRepositoryInfo connection strings. Setup hooks two application events. The object space
 * provider event creates the static proxy on first use and wraps it in a new
 * XPObjectSpaceProvider. The compatibility check then initializes that proxy once, with the XPO
 * dictionary and the two connection strings. CustomizeTypesInfo adds required-field rules,
 * navigation options and appearance rules in code, and GetModuleUpdaters supplies the Updater that
 * seeds data.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Updating;
using DevExpress.Xpo;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Validation;
using DevExpress.Persistent.Base;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.Validation;
using DevExpress.Data.Filtering;
using DevExpress.Persistent.BaseImpl;
using Lanlario.Repository.Client.Module.BusinessObjects;

namespace Lanlario.Repository.Client.Module
{
    public sealed class ClientModule : ModuleBase
    {
        /// <summary>
        /// Static, so every module instance and every object space provider created in the process
        /// share one proxy; it stays null until the first CreateCustomObjectSpaceProvider event.
        /// </summary>
        private static XpoDataStoreProxyProvider provider;
        private System.ComponentModel.IContainer components = null;
        public ClientModule()
        {
            InitializeComponent();
            // This is a static setting that applies to every BaseObject type in the process, so it
            // is set in the constructor, before any persistent object is created.
            BaseObject.OidInitializationMode = OidInitializationMode.AfterConstruction;
        }
        public override IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB)
        {
            ModuleUpdater updater = new DatabaseUpdate.Updater(objectSpace, versionFromDB);
            return new ModuleUpdater[] { updater };
        }
        public override void Setup(XafApplication application)
        {
            base.Setup(application);
            // Both handlers are needed for initialization: if the compatibility check runs while
            // provider is still null it does nothing, so only a check raised after the provider
            // event has created the proxy initializes it.
            application.CustomCheckCompatibility += Application_CustomCheckCompatibility;
            application.CreateCustomObjectSpaceProvider += Application_CreateCustomObjectSpaceProvider;
        }
        public override void CustomizeTypesInfo(ITypesInfo typesInfo)
        {
            base.CustomizeTypesInfo(typesInfo);
            CalculatedPersistentAliasHelper.CustomizeTypesInfo(typesInfo);

            ITypeInfo releaseInfo = typesInfo.FindTypeInfo(typeof(Release));
            ITypeInfo visualStudioInfo = typesInfo.FindTypeInfo(typeof(VisualStudio));
            ITypeInfo signUpLocalInfo = typesInfo.FindTypeInfo(typeof(SignUpLocal));
            ITypeInfo activationParameterLocalInfo = typesInfo.FindTypeInfo(typeof(ActivationParametersLocal));

            // These rules run only in the Save context, so a SignUpLocal or
            // ActivationParametersLocal can be edited with blank fields and is blocked only when
            // it is saved.
            signUpLocalInfo.FindMember(nameof(SignUpLocal.FullName)).AddAttribute(new RuleRequiredFieldAttribute("Sign up FullName Required",DefaultContexts.Save));
            signUpLocalInfo.FindMember(nameof(SignUpLocal.Email)).AddAttribute(new RuleRequiredFieldAttribute("Sign up Email Required", DefaultContexts.Save));
            signUpLocalInfo.FindMember(nameof(SignUpLocal.Country)).AddAttribute(new RuleRequiredFieldAttribute("Sign up Country Required", DefaultContexts.Save));

            activationParameterLocalInfo.FindMember(nameof(ActivationParametersLocal.ActivationKey)).AddAttribute(new RuleRequiredFieldAttribute("ActivationParameters ActivationKey Required", DefaultContexts.Save));

            // DefaultClassOptions adds Release and VisualStudio to navigation; the four appearance
            // rules below carry no criteria, so they always apply, turning off the New and Delete
            // actions and making every view item read-only.
            releaseInfo.AddAttribute(new DefaultClassOptionsAttribute());
            visualStudioInfo.AddAttribute(new DefaultClassOptionsAttribute());
            releaseInfo.AddAttribute(DisableNewAndDelete("Release Disable Save and Delete"));
            releaseInfo.AddAttribute(DisableAllViewItems("Release Disable View Items"));
            visualStudioInfo.AddAttribute(DisableNewAndDelete("VisualStudio Disable Save and Delete"));
            visualStudioInfo.AddAttribute(DisableAllViewItems("VisualStudio Disable View Items"));

            // The criteria string is built from a BinaryOperator, so the rule matches VisualStudio
            // records whose IsVsixInstallerPresent is false and colors all their items yellow.
            string criteriaVsixInstallerMissing = new BinaryOperator(nameof(VisualStudio.IsVsixInstallerPresent), false).ToString();
            visualStudioInfo.AddAttribute(new AppearanceAttribute("Visual Studio Missing vsix installer", criteriaVsixInstallerMissing) { BackColor = "Yellow", TargetItems = "*" });
        }

        /// <summary>
        /// TargetItems "*" covers every item in the view, and without criteria the rule is always
        /// active.
        /// </summary>
        private static AppearanceAttribute DisableAllViewItems(string id)
        {
            return new AppearanceAttribute(id) { TargetItems = "*", Enabled = false };
        }

        /// <summary>
        /// AppearanceItemType "Action" makes TargetItems name action IDs, here the standard New and
        /// Delete actions.
        /// </summary>
        private static AppearanceAttribute DisableNewAndDelete(string id)
        {
            return new AppearanceAttribute(id) { TargetItems = "New;Delete", AppearanceItemType = "Action", Enabled = false };
        }

        private void Application_CreateCustomObjectSpaceProvider(object sender, CreateCustomObjectSpaceProviderEventArgs e)
        {
            // Lazy creation keeps one proxy for the process; later events reuse it, and each one
            // still gets its own XPObjectSpaceProvider around it.
            if (provider == null)
            {
                provider = new XpoDataStoreProxyProvider();                
            }
            e.ObjectSpaceProvider = new XPObjectSpaceProvider(provider);
        }

        private void Application_CustomCheckCompatibility(object sender, CustomCheckCompatibilityEventArgs e)
        {
            if (provider != null)
            {
                // IsInitialized stops a second initialization when the compatibility check is
                // raised again.
                if (!provider.IsInitialized)
                {
                    // The cast expects the XPObjectSpaceProvider created in the handler above; a
                    // missing connection string entry makes the indexer return null, and reading
                    // ConnectionString then throws.
                    provider.Initialize(((XPObjectSpaceProvider)e.ObjectSpaceProvider).XPDictionary, ConfigurationManager.ConnectionStrings["RemoteRepositoryInfo"].ConnectionString, ConfigurationManager.ConnectionStrings["LocalRepositoryInfo"].ConnectionString);                    
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The exported types become part of the application model. ConditionalAppearanceModule and
        /// ValidationModule are required because CustomizeTypesInfo attaches appearance and
        /// validation attributes.
        /// </summary>
        private void InitializeComponent()
        {
            this.AdditionalExportedTypes.Add(typeof(Release));
            this.AdditionalExportedTypes.Add(typeof(BaseObject));
            this.AdditionalExportedTypes.Add(typeof(XPCustomObject));
            this.AdditionalExportedTypes.Add(typeof(XPBaseObject));
            this.AdditionalExportedTypes.Add(typeof(PersistentBase));
            this.AdditionalExportedTypes.Add(typeof(MultiPartFile));
            this.AdditionalExportedTypes.Add(typeof(FilePart));
            this.AdditionalExportedTypes.Add(typeof(SimpleFile));
            this.AdditionalExportedTypes.Add(typeof(FileData));
            this.AdditionalExportedTypes.Add(typeof(SystemData));
            this.AdditionalExportedTypes.Add(typeof(VisualStudio));
            this.AdditionalExportedTypes.Add(typeof(SignUp));
            this.AdditionalExportedTypes.Add(typeof(ActivationParameters));
            this.AdditionalExportedTypes.Add(typeof(ActivatedUsers));
            this.AdditionalExportedTypes.Add(typeof(Country));
            this.AdditionalExportedTypes.Add(typeof(CountryLocal));
            this.AdditionalExportedTypes.Add(typeof(ActivationParametersLocal));
            this.AdditionalExportedTypes.Add(typeof(SignUpLocal));
            this.AdditionalExportedTypes.Add(typeof(SystemData));
            this.AdditionalExportedTypes.Add(typeof(XPObject));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
            this.RequiredModuleTypes.Add(typeof(ConditionalAppearanceModule));
            this.RequiredModuleTypes.Add(typeof(ValidationModule));
        }
    }
}
