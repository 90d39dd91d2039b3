/*
 * Sends XPO's three data-store calls to the repository server over HTTP. Post turns each call's
 * arguments into XML bytes with ToByteArray, sends them as the raw request body, and reads the
 * answer bytes back with FromByteArray as the result type XPO expects. All calls share the one
 * RestClient built from the URL in the constructor, and the class keeps no other state.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using DevExpress.Xpo.DB;
using Lanlario.Repository.DataStore;
using RestSharp;

namespace Lanlario.Repository {
    /// <summary>
    /// The remote repository's data store: each call is posted to the repository server at URL/UpdateSchema,
    /// URL/SelectData or URL/ModifyData, its body written by ToByteArray.
    /// </summary>
    public class RestApiDataStore : IDataStore {
        readonly RestClient client;
        public RestApiDataStore(string url) {
            client = new RestClient(url);
        }

        /// <summary>
        /// The body format of every request and answer: the object as XML.
        /// </summary>
        public static byte[] ToByteArray(object value) {
            // ToArray copies the whole buffer whatever the stream's Position is, so the stream
            // need not be rewound after Serialize.
            var stream = new MemoryStream();
            new XmlSerializer(value.GetType()).Serialize(stream, value);
            return stream.ToArray();
        }
        public static T FromByteArray<T>(byte[] data) {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new MemoryStream(data));
        }

        T Post<T>(string resource, object body) {
            var request = new RestRequest(resource, Method.POST);
            request.AddParameter("application/octet-stream", ToByteArray(body), ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            // IsSuccessful is false both when the connection fails and when the status is not 2xx.
            // The message uses the transport error when there is one, else the HTTP status text.
            if (!response.IsSuccessful) {
                throw new Exception(string.Format("Error status:{0} Error message:{1}",
                    response.StatusCode, response.ErrorMessage ?? response.StatusDescription));
            }
            return FromByteArray<T>(response.RawBytes);
        }
        public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) {
            return Post<UpdateSchemaResult>("UpdateSchema", new UpdateSchemaParameters(dontCreateIfFirstTableNotExist, tables));
        }
        public SelectedData SelectData(params SelectStatement[] selects) {
            return Post<SelectedData>("SelectData", selects);
        }
        public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) {
            return Post<ModificationResult>("ModifyData", dmlStatements);
        }
    }
}
