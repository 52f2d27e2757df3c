/*
 * Section variant identical to FileSystemSection except that its internal id is 2 instead of the
 * default 1.
 */
using MobiBackupCE;
using MobiBackupCE.Engine.Core;


using TORTAZO.Elements;

using MobiBackupCE.Engine;

namespace MobiBackupCE.Engine.Sections
{
    public class FileSystemPIMSection : FileSystemSection
    {
        public FileSystemPIMSection(string sectionName, GlobalFormWrapper globalForms)
            : base(sectionName, globalForms)
        {
            base.InternalId = 2;
        }
    }
}
