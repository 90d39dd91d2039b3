using DevExpress.ExpressApp.Win;
using Lanlario.Repository.Client.Module;

namespace Lanlario.Repository.Client.Win {
    /// <summary>
    /// The client's start: an XAF Windows application with ClientModule.
    /// </summary>
    public static class Program {
        public static void Main() {
            var application = new WinApplication();
            application.Modules.Add(new ClientModule());
            application.Setup();
            application.Start();
        }
    }
}
