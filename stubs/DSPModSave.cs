// Stand-in for the DSPModSave mod: the interface a mod implements to keep a block of its own in the save.
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
