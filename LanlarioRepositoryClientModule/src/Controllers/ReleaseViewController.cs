/*
 * Installs a selected release on the local machine after an activation check. The Install action
 * first refuses to run while a Visual Studio process exists, then reads the SystemData record with
 * Key 1. If that record's Data does not match the salted hash of "true", it opens a modal sign-up
 * dialog whose accept handler posts the user's details to a remote activation service, after which
 * the user is told to check their email. Otherwise it unpacks the release archive into
 * Releases\<version>, records its paths in the registry, copies project templates into each
 * detected Visual Studio, installs .vsix extensions through one of them, and registers the
 * release's NuGet packages in a local folder feed added to the user's NuGet.Config. ShowSplash and
 * FinishMessage are empty hooks that a derived controller can override to show progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Lanlario.Repository.Client.Module.BusinessObjects;
using Lanlario.Repository.Client.Module.Win.Controllers;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using Microsoft.Win32;
using DevExpress.Persistent.Base.Tracing;
using Chilkat;
using RestSharp;
using System.Configuration;
namespace Lanlario.Repository.Client.Module.Controllers {
	public class ReleaseViewController : ViewController
	{
		/// <summary>
		/// Roaming application-data folder of the current user; the NuGet.Config that
		/// RegisterNugetsInRepository edits lives under its NuGet subfolder.
		/// </summary>
		static string APPDATA_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		/// <summary>
		/// Leaf folder created under each Visual Studio template category to hold the release
		/// templates.
		/// </summary>
		private const string InstallationFolder = "Lanlario Application Framework";
		SimpleAction install;
		public SimpleAction Install { get { return install; } set { install = value; } }
		SimpleAction showMessageAction;
		/// <summary>
		/// Install_Execute sets SignUp and SignUpObjectSpace before the sign-up dialog opens, and
		/// contr_Accepting reads them when the dialog is accepted, so the handler depends on that
		/// order.
		/// </summary>
		SignUpLocal SignUp;
		IObjectSpace SignUpObjectSpace;
		System.ComponentModel.IContainer components;

		/// <summary>
		/// The Install action is built in code, and TargetObjectType limits it to views whose
		/// object is a Release.
		/// </summary>
		public ReleaseViewController() {
			InitializeComponent();
			TargetObjectType = typeof(Release);
			install = new SimpleAction(this, "Install", PredefinedCategory.View);
			this.Install.Execute += Install_Execute;
			this.Install.Caption = "Install";
			this.Install.ImageName = "BO_Unknow";
		}
		protected override void OnActivated() {
			base.OnActivated();
		}
		protected override void OnViewControlsCreated() {
			base.OnViewControlsCreated();
		}
		protected override void OnDeactivated() {
			base.OnDeactivated();
		}

		/// <summary>
		/// Stores the paths under HKLM\SOFTWARE\LanlarioAppFramework\&lt;version&gt;, one subkey
		/// per version, so installing a second version leaves the first one's values in place.
		/// CreateSubKey opens the key if it already exists, and writing under LocalMachine needs
		/// administrator rights.
		/// </summary>
		private void WriteToWindowsRegistry(string ReleaseVersion, string ModelBuilderPath, string ReleasePath, string LibPath) {
			Tracer.LogSeparator(nameof(WriteToWindowsRegistry));
			Tracer.LogValue(nameof(ReleaseVersion), ReleaseVersion);
			Tracer.LogValue(nameof(ModelBuilderPath), ModelBuilderPath);
			Tracer.LogValue(nameof(ReleasePath), ReleasePath);
			Tracer.LogValue(nameof(LibPath), LibPath);
			RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LanlarioAppFramework\" + ReleaseVersion);
			Tracer.LogValue("LanlarioRegistryKey", reg);
			reg.SetValue("ModelBuilderPath", ModelBuilderPath);
			reg.SetValue("ReleasePath", ReleasePath);
			reg.SetValue("LibPath", LibPath);
			reg.Close();
		}
		void Install_Execute(object sender, SimpleActionExecuteEventArgs e)
		{
			try
			{
				Tracer.LogSeparator("Starting the Installation Process");
				var fileName = Path.Combine(APPDATA_PATH, "NuGet\\NuGet.Config");
				Xml nuget = new Xml();
				nuget.LoadXmlFile(fileName);
				var packageSources = nuget.FindChild("configuration\\packageSources");

				// This check is skipped under a debugger; otherwise any running devenv process
				// ends the action with a warning before anything is changed.
				var visualStudioProcess = Process.GetProcesses().FirstOrDefault(p => p.ProcessName == "devenv");
				if (!Debugger.IsAttached && visualStudioProcess != null)
				{
					Tracer.LogText("Visual studio is running, stoping the installation process");
					ShowMessage("Please close all the instances of visual studio", 5000, WinMessageType.Toast, InformationType.Warning);
					return;
				}

				// Makes sure a SystemData row with Key 1 exists. A freshly created row has no
				// Data, so CompareByteArrays returns false for it and the sign-up path is taken.
				SignUpObjectSpace = Application.CreateObjectSpace();
				var SystemData = SignUpObjectSpace.FindObject<SystemData>(CriteriaOperator.Parse("Key=?", 1));
				if (SystemData == null)
				{
					SystemData = SignUpObjectSpace.CreateObject<SystemData>();
					SystemData.Key = 1;
					SignUpObjectSpace.CommitChanges();
				}

				Tracer.LogText("Loading system data");
				var ActivatedSystemData = View.ObjectSpace.FindObject<SystemData>(CriteriaOperator.Parse("Key=?", 1));
				Tracer.LogValue("System data exist", ActivatedSystemData != null);

				// The product counts as activated when Data equals the SHA-256 of the "true" bytes
				// followed by the "Lanlario" bytes, which is the same value ActivationController
				// writes after a successful activation.
				if (!ActivationController.CompareByteArrays(SystemData.Data, ActivationController.GenerateSaltedHash(Encoding.ASCII.GetBytes("true"), Encoding.ASCII.GetBytes("Lanlario"))))
				{
					Tracer.LogText("Product is not activated, showing sign up screen");
					// The sign-up object lives in SignUpObjectSpace, which stays open for
					// contr_Accepting; the Accepting event of the modal dialog is what sends the
					// request.
					SignUp = SignUpObjectSpace.CreateObject<SignUpLocal>();

					e.ShowViewParameters.CreatedView = Application.CreateDetailView(SignUpObjectSpace, SignUp);

					DialogController dc = new DialogController();
					dc.Accepting += contr_Accepting;
					e.ShowViewParameters.Controllers.Add(dc);
					e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
				}
				else
				{
					// Only the sign-up path needs this object space, so it is released before
					// installing.
					SignUpObjectSpace.Dispose();
					ShowSplash("Downloading files", "this can take several minutes");
					var release = View.CurrentObject as Release;
					var basePath = AppDomain.CurrentDomain.BaseDirectory;
					var ReleasePath = Path.Combine(basePath, "Releases", release.Version);
					var LanlarioRepositoryPath = Path.Combine(basePath, "LanlarioNugetReporsitory");

					if (!Directory.Exists(LanlarioRepositoryPath))
						Directory.CreateDirectory(LanlarioRepositoryPath);

					// ZipFile.ExtractToDirectory throws on files that already exist, so an earlier
					// extraction of this version is removed first.
					if (Directory.Exists(ReleasePath))
						Directory.Delete(ReleasePath, true);

					//Visual Sutio and Data
					var visualStudios = View.ObjectSpace.CreateCollection(typeof(VisualStudio)).Cast<VisualStudio>();
					// When no VisualStudio records exist, the main window controller's detect
					// action runs and the collection is reloaded. If that controller is not found,
					// the list can stay empty, and templates and extensions then go nowhere.
					if (visualStudios.Count() == 0)
					{
						ShowSplash("Visual Studio", "Detecting instances");
						var mainController = Frame.GetController<MainWindowController>();
						if (mainController != null)
							mainController.DetectVisualStudio.DoExecute();
						visualStudios = View.ObjectSpace.CreateCollection(typeof(VisualStudio)).Cast<VisualStudio>();
					}

					// Path.GetRandomFileName returns only a file name, so the archive is written
					// relative to the current working directory. FileMode.CreateNew throws if that
					// name already exists, and the file is deleted once it has been extracted.
					var TemporaryPath = Path.GetRandomFileName();
					using (FileStream fs = new FileStream(TemporaryPath, FileMode.CreateNew))
					{
						release.Data.SaveToStream(fs);
					}
					ShowSplash("Installing", "Extrancting files");
					ZipFile.ExtractToDirectory(TemporaryPath, ReleasePath);
					ShowSplash("Cleaning", "Removing temoporary files");
					File.Delete(TemporaryPath);
					#region Paths
					var LibPath = Path.Combine(ReleasePath, "Lib");
					var ModelBuilderPath_Windows = Path.Combine(ReleasePath, "ModelBuilder", "Windows");
					var ReleaseTemplatesPath = Path.Combine(ReleasePath, "Templates");
					// The first .exe found in ModelBuilder\Windows, or null when there is none;
					// this value is stored in the registry as ModelBuilderPath.
					var ModelBuilderPath = Directory.GetFiles(ModelBuilderPath_Windows, "*.exe").FirstOrDefault();
					var ReleaseExtensionsPath = Path.Combine(ReleasePath, "Extensions", "Win");
					var ReleaseNuGetPath = Path.Combine(ReleasePath, "NuGet");
					#endregion
					ShowSplash("Registry", "Updating paths");
					WriteToWindowsRegistry(release.Version, ModelBuilderPath, ReleasePath, LibPath);
					ShowSplash("Visual Studio", "Installing templates");
					// Templates go to every Visual Studio, while extensions are skipped when a
					// debugger is attached.
					InstallTemplate(visualStudios, Directory.GetFiles(ReleaseTemplatesPath, "*.zip").ToList());
					ShowSplash("Visual Studio", "Installing extensions");
					if (!Debugger.IsAttached)
						InstallVisualStudioExtensionWindows(visualStudios, Directory.GetFiles(ReleaseExtensionsPath, "*.vsix").ToList());
					FinishMessage();
					RegisterNugetsInRepository(ReleaseNuGetPath, LanlarioRepositoryPath);
					ShowMessage("Setup is done", 10000, WinMessageType.Flyout, InformationType.Success);
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				// This runs on every exit, including the Visual Studio warning return and
				// exceptions, so an override can close whatever ShowSplash opened. On success it
				// runs a second time after the call above.
				FinishMessage();
			}
		}

		void contr_Accepting(object sender, DialogControllerAcceptingEventArgs e) {
			Tracer.LogSeparator("Starting sign up process");
			IRestResponse response = null;
			// The activation endpoint comes from the RemoteRepositoryInfo connection string with
			// DataStore replaced by Activation, so a string ending in /DataStore becomes one
			// ending in /Activation. The request then posts to that endpoint's SendEmail resource.
			var url = ConfigurationManager.ConnectionStrings["RemoteRepositoryInfo"].ConnectionString
				.Replace("DataStore", "Activation");
			RestClient client = new RestClient(url);
			Tracer.LogValue("RemoteRepositoryInfo", url);
			var ValidationParameters = Validator.RuleSet.Validate(SignUpObjectSpace, SignUp, DefaultContexts.Save);
			RestRequest request = new RestRequest(Method.POST);
			request.Resource = $"SendEmail";
			request.AddHeader("Postman-Token", "45efa94f-1de9-4b24-bf68-e030a1256c36");
			request.AddHeader("Cache-Control", "no-cache");
			request.AddHeader("Content-Type", "application/octet-stream");
			EmailParameters p = new EmailParameters();
			Tracer.LogValue("SignUp.Email", SignUp.Email);
			Tracer.LogValue("SignUp.FullName", SignUp.FullName);
			// Country must be set on the form; a null Country throws here, before any request is
			// sent.
			Tracer.LogValue("SignUp.Country.Name", SignUp.Country.Name);
			p.EmailAddress = SignUp.Email;
			p.FullName = SignUp.FullName;
			p.Country = SignUp.Country.Name;

			// The hash input is the email, full name and country name, each followed by a line
			// break, with the salt "Lanlario". Activated_Execute rebuilds the same text, so any
			// change to the order, separators or encoding must be made in both places. ASCII
			// encoding turns non-ASCII characters into '?' on both sides alike.
			var sb = new System.Text.StringBuilder();
			sb.AppendLine(p.EmailAddress);
			sb.AppendLine(p.FullName);
			sb.AppendLine(p.Country);
			var data = Encoding.ASCII.GetBytes(sb.ToString());
			var salt = Encoding.ASCII.GetBytes("Lanlario");
			string activationKey = Convert.ToBase64String(ActivationController.GenerateSaltedHash(data, salt));

			p.ActivationCode = activationKey;
			// The request body is p as serialized by RestApiDataStore.ToByteArray, including the
			// activation code computed above.
			request.AddParameter("Parameters", RestApiDataStore.ToByteArray(p), ParameterType.RequestBody);
			Tracer.LogText("Executing request");
			response = client.Execute(request);
			if (response.IsSuccessful) {
				Tracer.LogText("Request succeed");
				ShowMessage($"Please check your email", 3000, WinMessageType.Toast, InformationType.Success);
			}
			else {
				Tracer.LogText("Request Error");
				Tracer.LogValue("response.StatusCode", response.StatusCode);
				Tracer.LogValue("response.StatusDescription", response.StatusDescription);
				// A failed response raises an exception carrying the status code and description;
				// a successful one only shows a toast.
				throw new Exception(string.Format("Error status:{0} Error message:{1}",
					response.StatusCode, response.StatusDescription));
			}
		}
		/// <summary>
		/// Builds an XAF message with a "Lanlario" caption and shows it through the application's
		/// view strategy; because it is virtual, a subclass can change how messages appear.
		/// </summary>
		public virtual void ShowMessage(string messageText, int Duration, WinMessageType WinType, InformationType informationType) {
			MessageOptions message = new MessageOptions();
			message.Duration = Duration;
			message.Message = string.Format($"{messageText}");
			message.Type = informationType;
			message.Web.Position = InformationPosition.Top;
			message.Win.Caption = "Lanlario";
			message.Win.Type = WinType;
			Application.ShowViewStrategy.ShowMessage(message);
		}
		/// <summary>
		/// Empty progress hooks called between installation steps; they have an effect only when
		/// overridden.
		/// </summary>
		public virtual void ShowSplash(string caption, string Description) {
		}
		public virtual void FinishMessage() {
		}
		private void RegisterNugetsInRepository(string ReleaseNuGetPath, string RepositoryPath) {
			Tracer.LogSeparator(nameof(RegisterNugetsInRepository));
			var NuGetItems = Directory.GetFiles(ReleaseNuGetPath);
			Tracer.LogValue(nameof(ReleaseNuGetPath), ReleaseNuGetPath);
			// Runs nuget.exe add once for each file in the release's NuGet folder, which puts each
			// package into the folder feed at RepositoryPath, so nuget.exe must be locatable when
			// the process starts. Output is read to the end before WaitForExit so that a full
			// redirected pipe cannot block the child process.
			foreach (var nugetFile in NuGetItems) {
				using Process p = new Process();
				p.StartInfo.FileName = "nuget.exe";
				var args = "add \"" + nugetFile + "\" -source \"" + RepositoryPath + "\"";
				Tracer.LogValue("Registering NuGets arguments", args);
				p.StartInfo.Arguments = args;
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				p.Start();
				p.StandardOutput.ReadToEnd();
				p.WaitForExit();
			}
			
			var NuGetConfigFile = Path.Combine(APPDATA_PATH, "NuGet\\NuGet.Config");
			var NuGetConfigFileBackup = Path.Combine(APPDATA_PATH, @"NuGet\NuGet_NuGetConfigFileBackup.Config");
			//some intances do not have an existing NuGet.Config file
			Tracer.LogValue("NuGetConfigFile", NuGetConfigFile);
			Xml doc = new Xml();
			// If NuGet.Config exists, it is first copied to NuGet_NuGetConfigFileBackup.Config,
			// overwriting any older backup. A packageSources element is then created if missing,
			// and a LanlarioRepository source pointing at RepositoryPath is added unless one with
			// that key is already there. The file is saved only when the source is added.
			if (File.Exists(NuGetConfigFile)) {
				File.Copy(NuGetConfigFile, NuGetConfigFileBackup, true);
				doc.LoadXmlFile(NuGetConfigFile);
				var packageSourceParent = doc.FindChild("packageSources");
				Tracer.LogValue("is packageSources null", packageSourceParent == null);
				packageSourceParent ??= doc.NewChild("packageSources", "");
				const string NugetName = "LanlarioRepository";
				Tracer.LogValue("Adding lanlario repository", NugetName);
				if (packageSourceParent.GetChildWithAttr("add", "key", NugetName) == null) {
					var childNode = packageSourceParent.NewChild("add", "");
					childNode.AddAttribute("key", NugetName);
					childNode.AddAttribute("value", RepositoryPath);
					var xmlContent = doc.GetXml();
					Tracer.LogValue("New NuGet config", xmlContent);
					doc.SaveXml(NuGetConfigFile);
				}
			}
			else {
				Tracer.LogText("NuGetConfigFile does not exist");
			}
		}
		static void InstallTemplate(IEnumerable<VisualStudio> VisualStudios, List<string> Templates) {
			Tracer.LogSeparator(nameof(InstallTemplate));
			string TemplateTypeFolder = "";
			foreach (var item in Templates)
			{
				Tracer.LogValue("item", item);
				// The second underscore-separated part of the file name picks the category folder;
				// for example, Blank_csharp_App.zip gives csharp and so Visual C#. A name without
				// an underscore has no second part and throws. Unknown values give an empty
				// folder, which Path.Combine skips, so the template lands directly in
				// ProjectTemplateFolder\Lanlario Application Framework.
				var zipInfo = System.IO.Path.GetFileNameWithoutExtension(item).Split('_');
				string TemplateFileName = Path.GetFileName(item);
				switch (zipInfo[1]) {
					case "csharp":
						TemplateTypeFolder = "Visual C#";
						break;
					case "vbnet":
						TemplateTypeFolder = "Visual Basic";
						break;
					case "vc":
						TemplateTypeFolder = "Visual C++ Project";
						break;
					case "web":
						TemplateTypeFolder = "Visual Web Developer";
						break;
					default:
						TemplateTypeFolder = "";
						break;
				}
				Tracer.LogValue("TemplateTypeFolder", TemplateTypeFolder);
				Tracer.LogValue("VisualStudios installed", VisualStudios?.Count());
				foreach (var visualStudio in VisualStudios)
				{
					var TemplateInstallationFolder = Path.Combine(visualStudio.ProjectTemplateFolder, TemplateTypeFolder, InstallationFolder);
					Tracer.LogValue("Visual studio " + visualStudio.Name + " InstallationFolder", TemplateInstallationFolder);
					var targetTemplatePath = Path.Combine(TemplateInstallationFolder, TemplateFileName);
					if (!System.IO.Directory.Exists(TemplateInstallationFolder))
					{
						Directory.CreateDirectory(TemplateInstallationFolder);
					}
					Tracer.LogSeparator("Creating NuGet.config backup");
					// The copy overwrites any earlier template with the same file name.
					File.Copy(item, targetTemplatePath, true);
					Tracer.LogValue("TargetTemplatePath", targetTemplatePath);
					// After each copy, that Visual Studio is launched with /installvstemplates to
					// register the templates. The process is not waited on, so several launches
					// can run at the same time.
					Process p = new Process();
					p.StartInfo.FileName = visualStudio.Path;
					p.StartInfo.Arguments = @"/installvstemplates";
					p.StartInfo.RedirectStandardOutput = true;
					p.StartInfo.UseShellExecute = false;
					p.StartInfo.CreateNoWindow = true;
					p.Start();
				}
			}
		}
		static void InstallVisualStudioExtensionWindows(IEnumerable<VisualStudio> VisualStudios, List<string> Extensions)
		{
			Tracer.LogSeparator(nameof(InstallVisualStudioExtensionWindows));
			foreach (var item in Extensions)
			{
				Tracer.LogValue("extension", item);
				// Picks the Visual Studio that has a VSIX installer and the greatest Name in
				// descending string order, so "2022" comes before "2019". If none has an
				// installer, the extension is skipped.
				var vs = VisualStudios.Where(visualStudio => visualStudio.IsVsixInstallerPresent).OrderByDescending(visualStudio => visualStudio.Name)
					.FirstOrDefault();
				if (vs != null)
				{
					Tracer.LogValue("installing extension on " + vs.Name, item);
					Process p = new Process();
					p.StartInfo = new ProcessStartInfo()
					{
						FileName = vs.VSIXInstaller,
						Arguments = $"/a /q \"{item}\"",
						UseShellExecute = true
					};
					p.Start();
					// Waits up to 300000 ms, which is five minutes, for each extension before
					// moving on to the next.
					p.WaitForExit(300000);
				}
			}
		}
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
		}
	}
}
