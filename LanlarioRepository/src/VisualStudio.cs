/*
 * Defines an XPO persistent record of a Visual Studio setup: its name, install path, template
 * folders and VSIX installer path. Each setter goes through SetPropertyValue so the session tracks
 * changes; one computed flag is never stored.
 */
using DevExpress.Xpo;
using System.ComponentModel;
using System.IO;

namespace Lanlario.Repository {
    /// <summary>
    /// Designers and property grids treat Name as the default property.
    /// </summary>
    [DefaultProperty("Name")]
    public class VisualStudio : LanlarioRepositoryBaseObject {
        public VisualStudio(Session session) : base(session) { }

        public override void AfterConstruction() {
            base.AfterConstruction();

        }

        bool isVsixInstallerPresent;
        string vSIXInstaller;
        string itemTemplateFolder;
        string projectTemplateFolder;
        string path;
        string name;

        /// <summary>
        /// Size(100) caps the Name column at 100 characters, while Size(-1) on the other strings
        /// maps them to unlimited-length columns.
        /// </summary>
        [Size(100)]
        public string Name       { get => name;     set => SetPropertyValue(nameof(Name), ref name, value); }
        [Size(-1)]
        public string Path { get => path; set => SetPropertyValue(nameof(Path), ref path, value); }
        [Size(-1)]
        public string ProjectTemplateFolder { get => projectTemplateFolder; set => SetPropertyValue(nameof(ProjectTemplateFolder), ref projectTemplateFolder, value); }
        [Size(-1)]
        public string ItemTemplateFolder { get => itemTemplateFolder; set => SetPropertyValue(nameof(ItemTemplateFolder), ref itemTemplateFolder, value); }
        [Size(-1)]
        public string VSIXInstaller { get => vSIXInstaller; set => SetPropertyValue(nameof(VSIXInstaller), ref vSIXInstaller, value); }
        /// <summary>
        /// True only when VSIXInstaller holds at least one non-whitespace character, for example
        /// false for null, "" or "  ".
        /// </summary>
        [Browsable(false), NonPersistent]
        public bool IsVsixInstallerPresent { get => !string.IsNullOrEmpty(VSIXInstaller) && !string.IsNullOrWhiteSpace(VSIXInstaller); }
        
    }
}
