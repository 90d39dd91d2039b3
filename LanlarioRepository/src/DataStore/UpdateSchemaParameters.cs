/*
 * Carries a boolean flag and an array of XPO table definitions together as one object with
 * settable properties.
 */
using DevExpress.Xpo.DB;

namespace Lanlario.Repository.DataStore {
    public class UpdateSchemaParameters {
        public bool dontCreateIfFirstTableNotExist { get; set; }
        public DBTable[] tables { get; set; }

        /// <summary>
        /// With params, callers list tables inline; passing none yields an empty array, while the
        /// parameterless constructor leaves tables null.
        /// </summary>
        public UpdateSchemaParameters(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) {
            this.dontCreateIfFirstTableNotExist = dontCreateIfFirstTableNotExist;
            this.tables = tables;
        }

        public UpdateSchemaParameters() { }
    }
}
