// Stand-in for the Lanlario repository server, which is not part of this code. It serves
// DataStore/UpdateSchema, DataStore/SelectData and DataStore/ModifyData from a file-backed store,
// bodies in RestApiDataStore's format, and stands in for the activation (licence) service at
// Activation/SendEmail, which always refuses with HTTP 403. It listens on loopback only.
using System;
using System.IO;
using System.Net;
using System.Threading;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using Lanlario.Repository.DataStore;

namespace Lanlario.Repository.Server {
    public class RepositoryServer : IDisposable {
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        readonly IDataStore store;
        public RepositoryServer(string prefix, string file) {
            var uri = new Uri(prefix);
            if (!uri.IsLoopback) throw new ArgumentException("The server listens on loopback only: " + prefix);
            root = uri.AbsolutePath;
            store = XpoDefault.GetConnectionProvider("XpoProvider=InMemoryDataStore;Data Source=" + file);
            listener.Prefixes.Add(prefix);
            listener.Start();
        }
        public void Start() => new Thread(Run) { IsBackground = true }.Start();
        public void Run() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }
        void Answer(HttpListenerContext context) {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            byte[] data = body.ToArray();
            object result = null;
            try {
                switch (context.Request.Url.AbsolutePath.Substring(root.Length)) {
                    case "DataStore/UpdateSchema":
                        var parameters = RestApiDataStore.FromByteArray<UpdateSchemaParameters>(data);
                        result = store.UpdateSchema(parameters.dontCreateIfFirstTableNotExist, parameters.tables ?? new DBTable[0]);
                        break;
                    case "DataStore/SelectData":
                        result = store.SelectData(RestApiDataStore.FromByteArray<SelectStatement[]>(data));
                        break;
                    case "DataStore/ModifyData":
                        result = store.ModifyData(RestApiDataStore.FromByteArray<ModificationStatement[]>(data));
                        break;
                    case "Activation/SendEmail":
                        context.Response.StatusCode = 403;
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        break;
                }
                if (result != null) context.Response.OutputStream.Write(RestApiDataStore.ToByteArray(result));
            }
            catch (Exception ex) {
                context.Response.StatusCode = 500;
                Console.Error.WriteLine(ex.Message);
            }
            context.Response.Close();
        }
        public void Dispose() => listener.Close();

        /// <summary>dotnet run --project stubs/LanlarioRepositoryServer -- http://localhost:5080/ FILE</summary>
        public static void Main(string[] args) {
            var server = new RepositoryServer(args[0], args[1]);
            Console.WriteLine($"Repository server on {args[0]}, data in {Path.GetFullPath(args[1])}");
            server.Run();
        }
    }
}
