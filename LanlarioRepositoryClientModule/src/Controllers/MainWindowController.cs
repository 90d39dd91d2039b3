/*
 * Adds a main-window action that scans the Visual Studio folder under Program Files (x86) and
 * records each installation found as a VisualStudio object. Each record holds the devenv.exe path,
 * the VSIXInstaller.exe path if there is one, and the item and project template folders under the
 * user's Documents. Records are matched by devenv path, so running the action again updates them
 * instead of duplicating them. Each time the controller activates, it also runs Updater.UpdateData
 * to seed required data.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using System;
using System.IO;
using System.Linq;
using Lanlario.Repository.Client.Module.DatabaseUpdate;
using DevExpress.Data.Filtering;

namespace Lanlario.Repository.Client.Module.Controllers
{
    public class MainWindowController : WindowController
    {
        private SimpleAction detectVisualStudio;
        private System.ComponentModel.IContainer components = null;

        public SimpleAction DetectVisualStudio
        {
            get { return detectVisualStudio; }
            set { detectVisualStudio = value; }
        }
        public MainWindowController()
        {
            InitializeComponent();
            // Restricting the controller to the main window ties both the action and the seeding
            // in OnActivated to that window.
            TargetWindowType = WindowType.Main;
            detectVisualStudio = new SimpleAction(this, "DetectVisualStudio", PredefinedCategory.Edit);
            detectVisualStudio.Caption = "Detect Visual Studio";
            detectVisualStudio.ImageName = "BO_Unknow";
            detectVisualStudio.Execute += DetectVisualStudio_Execute;
        }

        private void DetectVisualStudio_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            using IObjectSpace objectSpace = Application.CreateObjectSpace();
            // GetDirectories throws if this folder does not exist, and because the exception comes
            // before the commit, nothing is saved in that case.
            string visualStudioFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%PROGRAMFILES(X86)%"), "Microsoft Visual Studio");
            string templatesRoot = Environment.ExpandEnvironmentVariables("%USERPROFILE%\\Documents");
            foreach (string directory in System.IO.Directory.GetDirectories(visualStudioFolder))
            {
                // The subfolder name becomes the version: ...\Microsoft Visual Studio\2019 gives
                // "2019", so the templates path becomes Documents\Visual Studio 2019\Templates.
                string visualStudioVersion = Path.GetFileNameWithoutExtension(directory);
                string vsTemplatesFolder = Path.Combine(templatesRoot, "Visual Studio " + visualStudioVersion + "\\Templates");
                string itemTemplateFolder = Path.Combine(vsTemplatesFolder, "ItemTemplates");
                string projectTemplateFolder = Path.Combine(vsTemplatesFolder, "ProjectTemplates");

                // Both searches walk the whole install subtree, and FirstOrDefault keeps the first
                // match or null; subfolders without devenv.exe produce no record.
                string devenvProgram = Directory.GetFiles(directory, "devenv.exe", System.IO.SearchOption.AllDirectories).FirstOrDefault();
                string vsixInstaller = Directory.GetFiles(directory, "VSIXInstaller.exe", System.IO.SearchOption.AllDirectories).FirstOrDefault();
                if (!string.IsNullOrEmpty(devenvProgram) && !string.IsNullOrWhiteSpace(devenvProgram))
                {
                    // Lookup by the exact devenv path means a known installation is updated in
                    // place, and only an unseen path gets a new object.
                    VisualStudio visualStudio = objectSpace.FindObject<VisualStudio>(new BinaryOperator(nameof(VisualStudio.Path), devenvProgram));
                    if (visualStudio == null)
                    {
                        visualStudio = objectSpace.CreateObject<VisualStudio>();
                    }
                    visualStudio.Path = devenvProgram;
                    visualStudio.ItemTemplateFolder = itemTemplateFolder;
                    visualStudio.ProjectTemplateFolder = projectTemplateFolder;
                    visualStudio.Name = visualStudioVersion;
                    visualStudio.VSIXInstaller = vsixInstaller;
                    // A missing installer does not stop the record from being saved with a null
                    // VSIXInstaller; the user only gets a 10-second error flyout.
                    if (string.IsNullOrEmpty(vsixInstaller) || string.IsNullOrWhiteSpace(vsixInstaller))
                    {
                        ShowMessage("VSIXInstaller.exe was not found.Please run visual studio installer and install the 'Visual studio extension development' workload",10000,WinMessageType.Flyout,InformationType.Error);
                    }
                }
            }
            // The commit is skipped when the scan left the object space unmodified.
            if (objectSpace.IsModified)
            {
                objectSpace.CommitChanges();
            }
            // The success message appears after every scan that completes, including one that
            // found no installations.
            MessageOptions message = new MessageOptions();
            message.Duration = 5000;
            message.Message = "The detection of visual studio is completed!";
            message.Type = InformationType.Success;
            message.Web.Position = InformationPosition.Top;
            message.Win.Caption = "Success";
            message.Win.Type = WinMessageType.Flyout;
            Application.ShowViewStrategy.ShowMessage(message);
        }

        /// <summary>
        /// messageText passes through String.Format with no arguments, so a literal brace in it
        /// would throw a FormatException.
        /// </summary>
        private void ShowMessage(string messageText, int Duration, WinMessageType WinType, InformationType informationType)
        {
            MessageOptions message = new MessageOptions();
            message.Duration = Duration;
            message.Message = String.Format(messageText);
            message.Type = informationType;
            message.Web.Position = InformationPosition.Top;
            message.Win.Caption = "Lanlario";
            message.Win.Type = WinType;
            Application.ShowViewStrategy.ShowMessage(message);
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            // Runs the same seeding as the database updater, on a fresh object space at each
            // activation; UpdateData commits by itself, and its existence checks skip work that is
            // already done.
            Updater.UpdateData(Application.CreateObjectSpace());
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
