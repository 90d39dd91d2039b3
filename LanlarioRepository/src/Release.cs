/*
 * Persistent release record with a name, a version string, a preview flag and a reference to the
 * MultiPartFile that holds its binary data.
 */
using System;

using DevExpress.Xpo;
using DevExpress.Data.Filtering;

namespace Lanlario.Repository {
    public class Release : LanlarioRepositoryBaseObject {
        private bool preview;
        private string version;
        private string name;
        public Release(Session session)
            : base(session) {
        }

        public bool Preview
        {
            get => preview;
            set => SetPropertyValue(nameof(Preview), ref preview, value);
        }

        public override void AfterConstruction() {
            base.AfterConstruction();
        }

        [Size(100)]
        public string Name
        {
            get => name;
            set => SetPropertyValue(nameof(Name), ref name, value);
        }

        private MultiPartFile data;
        [Size(100)]
        public string Version
        {
            get => version;
            set => SetPropertyValue(nameof(Version), ref version, value);
        }

        /// <summary>
        /// Data is a plain reference without an aggregated association, so the file record is not
        /// owned through this property.
        /// </summary>
        public MultiPartFile Data
        {
            get => data;
            set => SetPropertyValue(nameof(Data), ref data, value);
        }
    }
}
