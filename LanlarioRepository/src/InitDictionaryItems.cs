/*
 * Declares two enums whose members carry explicit integer values, with FileTarget reserving zero
 * for None.
 */
using DevExpress.Xpo;

namespace Lanlario.Repository {
    public enum ProjectType {
        CSharp = 0,
        VisualBasic = 1,
        VC = 2,
        Web = 3
    }

    public enum FileTarget {
        None = 0,
        ModelBuilder = 1,
        Extensions = 2,
        Lib = 3,
        Template = 4,
        Demos = 5
    }
}
